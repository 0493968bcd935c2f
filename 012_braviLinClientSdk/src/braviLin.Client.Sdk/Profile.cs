using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net;

namespace braviLin.Client.Sdk {
    public class Profile : SdkClass {
        public static event EventHandler AuthenticationRequired;
        public static event EventHandler LicenseExpiring;
        public static event EventHandler LicenseExpired;
        public static event LicenseDisabledEventHandler LicenseDisabled;
        protected static string _otp;
        private static bool _verbose;

        protected internal Profile() {
        }

        internal static bool verbose {
            get {
                return _verbose;
            }
            set {
                _verbose = value;
            }
        }
        /// <summary>
        /// URL to the authentication server
        /// </summary>
        public static string url {
            get {
                return AppPaths.url;
            }
            set {
                if (AppPaths.url != value) {
                    AppPaths.Reset();
                    AppPaths.url = value;
                    AppPaths.Persist();
                }
            }
        }

        /// <summary>
        /// Is authenticated?
        /// </summary>
        public static bool authenticated {
            get {
                if (string.IsNullOrEmpty(AppPaths.Token.access_token))
                    return false;

                if (AppPaths.Token.expires_in < 0) {
                    if (!TryRefreshToken())
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Request one-time password
        /// </summary>
        /// <param name="serial">Device serial number</param>
        /// <returns></returns>
        public static bool sendOtp(string serial) {
            TokenRequest clientCredentials = null;

            try {
                clientCredentials = HttpClients.publicHttp.Post<TokenRequest>($"/client-credentials?permanent_serial_number={serial}", null);
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound) {
                // It's ok, master module has no client credentials
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden) {
                return false;
            }

            AppPaths.Device.serial_number = serial;
            AppPaths.Token.Reset();

            if (clientCredentials != null) {
                AppPaths.Token.client_id = clientCredentials.id;
                AppPaths.Token.client_secret = clientCredentials.secret;
                AppPaths.Token.scope = clientCredentials.scope;
                AppPaths.Token.provider = clientCredentials.provider;
                _otp = clientCredentials.otp;
            }

            AppPaths.Persist();

            return clientCredentials != null ? true : false;
        }

        /// <summary>
        /// Create access token from generated OTP or last used OTP
        /// </summary>
        /// <param name="otp"></param>
        /// <returns></returns>
        public static bool authenticate(string otp) {
            return requestOauthToken(new {
                grant_type = "http://oauth.net/grant_type/device/1.0", // https://tools.ietf.org/html/draft-ietf-oauth-device-flow-07
                client_id = AppPaths.Token.client_id,
                client_secret = AppPaths.Token.client_secret,
                permanent_serial_number = AppPaths.Device.serial_number,
                one_time_password = otp ?? _otp,
                scope = AppPaths.Token.scope,
                provider = AppPaths.Token.provider
            });
        }

        public static void reset(bool keepUrl = false) {
            string url = AppPaths.url;

            AppPaths.Reset();

            if (keepUrl) {
                AppPaths.url = url;
                AppPaths.Persist();
            }
        }

        public static void reset(string url) {
            AppPaths.Reset();
            AppPaths.url = url;
            AppPaths.Persist();
        }

        public static void startup() {
            if (authenticated) {
                HttpClients.authHttp.Post<EmptyRecord>("/startup", null);
            }
            else if (Device.serial_number != null) {
                HttpClients.publicHttp.Post<EmptyRecord>($"/startup/{Device.serial_number}", null);
            }
        }

        public static void shutdown() {
            if (authenticated) {
                HttpClients.authHttp.Post<EmptyHolder>("/shutdown", null);
            }
            else if (Device.serial_number != null) {
                HttpClients.publicHttp.Post<EmptyHolder>($"/shutdown/{Device.serial_number}", null);
            }
        }

        public static void refresh() {
            DeviceLicense2.GetCurrent();
        }

        internal static bool TryRefreshToken() {
            if (string.IsNullOrEmpty(AppPaths.Token.refresh_token))
                return false;

            bool result = requestOauthToken(new {
                grant_type = "refresh_token",
                refresh_token = AppPaths.Token.refresh_token,
                client_id = AppPaths.Token.client_id,
                client_secret = AppPaths.Token.client_secret,
                scope = AppPaths.Token.scope,
                provider = AppPaths.Token.provider
            });

            if (!result) {
                AppPaths.Token.Reset();
                AppPaths.Persist();
            }

            return result;
        }

        protected static bool requestOauthToken(object data, string endpoint = "/oauth/token") {
            TokenResponse token;

            try {
                token = HttpClients.publicHttp.Post<TokenResponse>(endpoint, data);
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) {
                return false;
            }

            if (token == null)
                return false;

            AppPaths.Token.access_token = token.access_token;
            AppPaths.Token.refresh_token = token.refresh_token;
            AppPaths.Token.expires_in = token.expires_in;
            AppPaths.Persist();
            return true;
        }

        internal static void ApplyStatus(DeviceLicense2 status) {
            AppPaths.Apply(status);

            if (authenticated && status.logfiles_requested_from.HasValue) {
                LogService.Cleanup(status.logfiles_requested_from.Value, status.logfiles_requested_to);
            }

            if (status.expiring) {
                RaiseLicenseExpiring();
            }
        }

        internal static void AppendProfile(DeviceLicense2 status) { ApplyStatus(status); }
        internal static void DropAll() { RaiseLicenseExpired(); }
        internal static void DropAll(string reason) { RaiseLicenseDisabled(reason); }
        internal static bool RefreshToken() { return TryRefreshToken(); }
        internal static void ClearSession() { RaiseAuthenticationRequired(); }

        internal static void RaiseAuthenticationRequired() {
            AuthenticationRequired?.Invoke(null, new System.EventArgs());
        }

        internal static void RaiseLicenseExpiring() {
            LicenseExpiring?.Invoke(null, new System.EventArgs());
        }

        internal static void RaiseLicenseExpired() {
            AppPaths.Token.Reset();
            LicenseExpired?.Invoke(null, new System.EventArgs());
        }

        internal static void RaiseLicenseDisabled(string reason) {
            LicenseDisabled?.Invoke(null, new EventArgs.LicenseDisabledEventArgs(reason));
        }


        private class MasterDevice : IDevice {
            public bool @virtual {
                get {
                    return AppPaths.Master.@virtual;
                }
            }

            public string welsalix_type {
                get {
                    return AppPaths.Master.welsalix_type;
                }
            }

            public string serial_number {
                get {
                    return AppPaths.Master.serial_number;
                }
            }

            public string device_hash {
                get {
                    return AppPaths.Master.device_hash;
                }
            }

            public string email {
                get {
                    return AppPaths.Master.email;
                }
            }

            public string name {
                get {
                    return AppPaths.Master.name;
                }
            }

            public string license_period {
                get {
                    return AppPaths.Master.license_period;
                }
            }

            public int expires_in {
                get {
                    return AppPaths.Master.expires_in;
                }
            }

            public DateTime? first_contact_at {
                get {
                    return AppPaths.Master.first_contact_at;
                }
            }

            public DateTime created_at {
                get {
                    return AppPaths.Master.created_at;
                }
            }

            public DateTime? expires_at {
                get {
                    return AppPaths.Master.expires_at;
                }
            }
        }

        public class Device {
            public static string serial_number {
                get {
                    return AppPaths.Device.serial_number;
                }
            }

            public static string welsalix_type {
                get {
                    return AppPaths.Device.welsalix_type;
                }
            }

            public static bool @virtual {
                get {
                    return AppPaths.Device.@virtual;
                }
            }

            public static string device_hash {
                get {
                    return AppPaths.Device.device_hash;
                }
            }

            public static string encoding_lifetime {
                get {
                    return AppPaths.Device.encoding_lifetime;
                }
            }

            public static braviLin.Client.Sdk.Environment[] environments {
                get {
                    return AppPaths.Environments.All();
                }
            }

            public static IDevice master {
                get {
                    IDevice device = new MasterDevice();

                    return device.serial_number != null ? device as IDevice : null;
                }
            }

            public static IDevice[] slaves {
                get {
                    return AppPaths.Slaves.All();
                }
            }
        }

        public class License {
            public static string name {
                get {
                    return AppPaths.License.name;
                }
            }
            public static string email {
                get {
                    return AppPaths.License.email;
                }
            }
            public static string license_period {
                get {
                    return AppPaths.License.license_period;
                }
            }

            public static int expires_in {
                get {
                    return AppPaths.License.expires_in;
                }
            }

            public static DateTime first_contact_at {
                get {
                    return AppPaths.License.first_contact_at;
                }
            }

            public static DateTime created_at {
                get {
                    return AppPaths.License.created_at;
                }
            }

            public static DateTime expires_at {
                get {
                    return AppPaths.License.expires_at;
                }
            }

            /// <summary>
            /// Where the tool update is downloaded from (on the licence server)
            /// </summary>
            public static string download_url {
                get {
                    return AppPaths.url.TrimEnd('/') + "/download";
                }
            }
        }

        public class Environment {
            public static braviLin.Client.Sdk.Environment[] all() {
                return AppPaths.Environments.All();
            }

            public static braviLin.Client.Sdk.Environment get(string name) {
                foreach (braviLin.Client.Sdk.Environment e in all())
                    if (e.name == name) return e;

                return null;
            }
        }

        public class Credit {
            public static int amount {
                get {
                    CreditInfo credit = CreditInfo.current();
                    return credit.amount;
                }
            }

            public static string[] tags {
                get {
                    CreditTag[] hashtags = CreditTag.GetAll();
                    return hashtags.Select(ht => ht.name).ToArray();
                }
            }

            /// <summary>
            /// Consume credits
            /// </summary>
            /// <param name="amount"></param>
            /// <returns>Remaining credits</returns>
            public static int consume(int amount = 1) {
                CreditInfo credit = CreditInfo.consume(amount);
                return credit != null ? credit.amount : 0;
            }

            public static void addTag(string name) {
                CreditTag.Create(name);
            }
        }

        public delegate void LicenseDisabledEventHandler(object sender, EventArgs.LicenseDisabledEventArgs e);
    }

    public class CommandException : Exception {
        public readonly string ErrCode = "";
        public readonly string ErrMsg = "";

        public CommandException(string errcode, string errmsg) : base(errcode + "\n" + errmsg) {
            ErrCode = errcode;
            ErrMsg = errmsg;
        }
    }
}
