/*
 * Runs a device-bound license login against the SDK's static Profile and keeps a ServerModel
 * filled with license, beta and message data for binding. Any step that needs the user raises an
 * event and then blocks the worker thread, polling every 500 ms until a handler writes
 * messageBoxResult or otpResponse. AuthenticationTask does the work in a fixed order: pending
 * reset or refresh, one-time-password login when not authenticated, device serial check, license
 * copy, beta list load, then the messages fetch. Static flags shared by all instances carry
 * pending work and one-time results between runs. SafeAuthenticationTask wraps all of this and
 * turns exceptions into text, except name-resolution failures, which it ignores silently.
 */
using braviLin.Client.Sdk;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;

namespace welsaLix.Tools.Server
{
    public class UserAuthenticationModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Written by whoever handles the events. The Signal methods reset it to None, then poll
        /// until it changes, so any other value ends the wait and OK or Yes can set a flag for the
        /// next run.
        /// </summary>
        public MessageBoxResult messageBoxResult;

        /// <summary>
        /// Holds the formatted failure text. It is cleared at the start of each safe run and set
        /// before AuthenticationExceptiontEvent fires, so a handler can read it.
        /// </summary>
        public string authenticationException;

        /// <summary>
        /// Holds the code the user entered. AuthenticationTask sets it to null, raises
        /// OtpRequestEvent and waits until it is non-null; an empty string also ends the wait.
        /// </summary>
        public string otpResponse;

        private const string OtpRequestFail = "OtpRequestFail";

        private const string OtpInvalid = "OtpInvalid";

        #region Events

#pragma warning disable 0067

        /// <summary>
        /// The empty-delegate initializers let the code invoke these events without null checks,
        /// even when nobody has subscribed.
        /// </summary>
        public event EventHandler AuthenticationExceptiontEvent = delegate { };

        public event EventHandler WrongToolConnectedEvent = delegate { };

        public event EventHandler OtpRequestEvent = delegate { };

        public event EventHandler OtpRequestFailEvent = delegate { };

        public event EventHandler OtpCodeInvalidEvent = delegate { };

        public event EventHandler OtpSuccessEvent = delegate { };

        public event EventHandler UpdateCheckedEvent = delegate { };

        public event EventHandler BetaLoadedEvent = delegate { };

        public event EventHandler LicenseDisabled = delegate { };

        public event EventHandler LicenseExpired = delegate { };

        public event EventHandler LicenseExpiring = delegate { };

        public event PropertyChangedEventHandler PropertyChanged;

#pragma warning restore 0067

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion //Events

        #region Properties

        private ServerModel serverModel = new ServerModel();
        public ServerModel ServerModel
        {
            get => serverModel;
            set
            {
                serverModel = value;
                OnPropertyChanged(nameof(ServerModel));
            }
        }

        #endregion //Properties

        #region Private variables

        /// <summary>
        /// These flags are static, so every instance shares them and they persist across runs. A
        /// flag set during one pass is acted on at the start of the next AuthenticationTask.
        /// </summary>
        private static Boolean isProfileToReset = false;

        /// <summary>
        /// Starts as true, so the first run always refreshes the profile.
        /// </summary>
        private static Boolean isLicenseToRefresh = true;

        private static Boolean isCheckedForUpdates = false;

        private static Boolean isBetaLoaded = false;

        /// <summary>
        /// When false, AuthenticationTask stops after the reset and refresh, skipping login, the
        /// device check, the license copy, the beta list and the messages fetch.
        /// </summary>
        private static Boolean isAuthenticationEnabled = true;

        #endregion //Private variables

        #region Profile functions

        /// <summary>
        /// Takes effect only on the next AuthenticationTask call.
        /// </summary>
        public void SetProfilReset()
        {
            isProfileToReset = true;
        }

        /// <summary>
        /// Blocking: after a failure it waits until messageBoxResult is set elsewhere, so it must
        /// run on a thread other than the one that answers the events.
        /// </summary>
        public void SafeAuthenticationTask()
        {
            authenticationException = null;

            try
            {
                AuthenticationTask();
            }
            catch (WebException wx)
            {
                // Formats the HResult as eight hex digits; for example, -2147467259 becomes
                // "80004005".
                string exceptionHResult = wx.HResult.ToString("X8");

                string exceptionMessage = wx.Message;

                string richExceptionMessage = "Exception Type - WebException\n\n"
                                            + "HResult - " + exceptionHResult
                                            + "\nMessage - " + exceptionMessage
                                            + "\nMessage - ";

                // When the host name cannot be resolved, the method returns without setting
                // authenticationException or raising an event, so an offline machine gets no
                // dialog.
                if (wx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return;
                }

                authenticationException = richExceptionMessage;

                SignalAuthenticationException();
            }
            catch (TypeInitializationException tx)
            {
                // A type initializer that failed because of a DNS WebException is treated as
                // offline in the same way.
                if (tx.InnerException.GetType() == typeof(WebException) && (tx.InnerException as WebException).Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return;
                }

                string exceptionHResult = tx.HResult.ToString("X8");

                string exceptionMessage = tx.Message;

                string richExceptionMessage = $"Exception Type - {tx.GetType()}\n\n" + $"HResult - {exceptionHResult}\nMessage - {exceptionMessage}";

                authenticationException = richExceptionMessage;

                SignalAuthenticationException();
            }
            catch (Exception ex)
            {
                string exceptionHResult = ex.HResult.ToString("X8");

                string exceptionMessage = ex.Message;

                string richExceptionMessage = $"Exception Type - {ex.GetType()}\n\n" + $"HResult - {exceptionHResult}\nMessage - {exceptionMessage}";

                authenticationException = richExceptionMessage;

                SignalAuthenticationException();
            }
        }

        /// <summary>
        /// The user's answer only ends the wait and changes no flag.
        /// </summary>
        private void SignalAuthenticationException()
        {
            messageBoxResult = MessageBoxResult.None;

            AuthenticationExceptiontEvent(null, EventArgs.Empty);

            do
            {
                Thread.Sleep(500); ;
            }
            while (messageBoxResult == MessageBoxResult.None);
        }

        private void SignalWrongToolConnected()
        {
            messageBoxResult = MessageBoxResult.None;

            WrongToolConnectedEvent(null, EventArgs.Empty);

            do
            {
                Thread.Sleep(500); ;
            }
            while (messageBoxResult == MessageBoxResult.None);

            // OK schedules a profile reset for the next run, which then forces a refresh as well.
            if (MessageBoxResult.OK == messageBoxResult)
            {
                isProfileToReset = true;
            }
        }

        private void SignalOtpRequestFail()
        {
            messageBoxResult = MessageBoxResult.None;

            OtpRequestFailEvent(null, EventArgs.Empty);

            do
            {
                Thread.Sleep(500); ;
            }
            while (messageBoxResult == MessageBoxResult.None);

            // Yes schedules a license refresh for the next run; any other answer leaves the
            // profile as it is.
            if (MessageBoxResult.Yes == messageBoxResult)
            {
                isLicenseToRefresh = true;
            }
        }

        private void SignalOtpCodeInvalid()
        {
            messageBoxResult = MessageBoxResult.None;

            OtpCodeInvalidEvent(null, EventArgs.Empty);

            do
            {
                Thread.Sleep(500); ;
            }
            while (messageBoxResult == MessageBoxResult.None);

            if (MessageBoxResult.Yes == messageBoxResult)
            {
                isLicenseToRefresh = true;
            }
        }

        private void SignalOtpSuccess()
        {
            messageBoxResult = MessageBoxResult.None;

            OtpSuccessEvent(null, EventArgs.Empty);

            do
            {
                Thread.Sleep(500); ;
            }
            while (messageBoxResult == MessageBoxResult.None);
        }

        /// <summary>
        /// After a reset, isLicenseToRefresh becomes true, so the refresh check that follows in
        /// AuthenticationTask also runs in the same pass.
        /// </summary>
        private void ProfileReset()
        {
            Profile.reset(true);

            isProfileToReset = false;

            isLicenseToRefresh = true;
        }

        private void ProfileRefresh()
        {
            Profile.refresh();

            isLicenseToRefresh = false;
        }

        /// <summary>
        /// Compares the connected hardware serial with the serial of the licensed device. A match
        /// allows server operations; a mismatch asks the user and leaves ServerOperationAllowed as
        /// it was.
        /// </summary>
        private void CheckForDeviceSwapp()
        {
            const Boolean IsServerOperationAllowed = true;

            if (Profile.authenticated == false)
            {
                return;
            }

            // A null serial means no hardware is known, so there is nothing to compare.
            if (ServerModel.HardwareToolSerialNumber == null)
            {
                return;
            }

            if (ServerModel.HardwareToolSerialNumber == Profile.Device.serial_number)
            {
                ServerModel.ServerOperationAllowed = IsServerOperationAllowed;
            }
            else
            {
                SignalWrongToolConnected();
            }
        }

        /// <summary>
        /// Loads names from the "Beta" environment once per process. If that environment is
        /// missing, the flag stays false and the next run tries again.
        /// </summary>
        private void LoadBeta()
        {
            if (isBetaLoaded == true)
            {
                return;
            }

            if (Profile.authenticated == false)
            {
                return;
            }

            braviLin.Client.Sdk.Environment environment = Profile.Environment.get("Beta");

            if (environment == null) { return; }

            Protocol[] protocols = environment.protocols;

            Blogdefinition[] blogdefinitons = environment.blogdefinitions;

            // Names are added to the existing ServerModel lists; the once-only flag is what keeps
            // them from being duplicated.
            foreach (var protocol in protocols)
            {
                ServerModel.BetaProtocols.Add(protocol.name);
            }

            foreach (var blogdefinition in blogdefinitons)
            {
                ServerModel.BetaLoggers.Add(blogdefinition.name);
            }

            isBetaLoaded = true;
            BetaLoadedEvent(null, EventArgs.Empty);
        }

        /// <summary>
        /// Copies license and device data into ServerModel on every authenticated run, so expiry
        /// values stay current.
        /// </summary>
        private void UpdateLicense()
        {
            if (Profile.authenticated == false)
            {
                return;
            }

            ServerModel.Email = Profile.License.email;

            ServerModel.Name = Profile.License.name;

            ServerModel.ExpirationDate = Profile.License.expires_at;

            ServerModel.ExpirationDayCount = Profile.License.expires_in;

            ServerModel.LicenseToolSerialNumber = Profile.Device.serial_number;

            ServerModel.LicenseDeviceType = Profile.Device.welsalix_type;
        }

        private void UpdateMessages()
        {
            string messagesEndPoint = Common.ServerPath + "/Messages";

            string responseFromServer = string.Empty;

            if (isCheckedForUpdates == true)
            {
                return;
            }

            if (Profile.authenticated == false)
            {
                return;
            }

            // The request is created outside the try, so an exception from WebRequest.Create
            // reaches SafeAuthenticationTask rather than being caught here.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(messagesEndPoint);

            httpWebRequest.UserAgent = "welsaLix Tools";

            try
            {
                using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream serverResponseStream = webResponse.GetResponseStream())
                    {
                        using (StreamReader serverResponseStreamReader = new StreamReader(serverResponseStream))
                        {
                            // Read response and quit.
                            responseFromServer = serverResponseStreamReader.ReadToEnd();
                        }
                    }
                }

                if (responseFromServer != null)
                {
                    // The raw response text is stored as it is; marking the check done stops any
                    // further fetch in this process.
                    ServerModel.LastUpdate = responseFromServer;
                    isCheckedForUpdates = true;
                }

                UpdateCheckedEvent(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                // Any failure leaves the check pending, so the next run fetches again, and
                // UpdateCheckedEvent is not raised.
                isCheckedForUpdates = false;
            }
        }

        /// <summary>
        /// Blocks on user input at several points, so call it from a background thread, normally
        /// through SafeAuthenticationTask.
        /// </summary>
        public void AuthenticationTask()
        {
            Profile.url = Common.ServerPath;

            // Reset runs before refresh, so a reset requested by the wrong-tool dialog is followed
            // by a refresh in the same pass.
            if (isProfileToReset)
            {
                ProfileReset();
            }

            if (isLicenseToRefresh)
            {
                ProfileRefresh();
            }

            if (!isAuthenticationEnabled)
            {
                return;
            }

            if (!Profile.authenticated)
            {
                // Without a hardware serial, no OTP can be requested, so the whole pass ends here
                // and the later steps are skipped too.
                if (ServerModel.HardwareToolSerialNumber == null)
                {
                    return;
                }

                if (Profile.sendOtp(ServerModel.HardwareToolSerialNumber) == false)
                {
                    SignalOtpRequestFail();
                    return;
                }

                // Cleared before the event fires so that an answer from an earlier login cannot
                // end this wait.
                otpResponse = null;

                OtpRequestEvent(null, EventArgs.Empty);

                do
                {
                    Thread.Sleep(500); ;
                }
                while (otpResponse == null);

                // A rejected code ends the pass; answering Yes in the dialog makes the next run
                // refresh the license first.
                if (Profile.authenticate(otpResponse) == false)
                {
                    SignalOtpCodeInvalid();
                    return;
                }

                SignalOtpSuccess();
            }

            // These steps run both just after a fresh login and when the profile was already
            // authenticated.
            CheckForDeviceSwapp();

            UpdateLicense();

            LoadBeta();

            UpdateMessages();
        }

        #endregion Profile functions
    }
}
