/*
 * Wraps the SDK's braviLin.Client.Sdk.Profile for binding and for license-state alerts. The
 * constructor points the SDK at Parent.RemoteApiUrl and forwards its four profile events as static
 * events of this class, raised with a null sender. Refresh and Reset reload the SDK profile.
 * Update copies license and device fields into read-only properties, sets Type and Valid from the
 * device kind, and raises PropertyChanged so bound views redraw. The properties keep the last
 * copied values until Update runs again, except IsAuthenticated and the two day counts, which are
 * computed on each read. Every new instance adds its handlers again, so each SDK event raises the
 * static event once per instance built.
 */
using System;
using System.ComponentModel;
using welsaLix.Tools.Interaction;

namespace welsaLix.Tools.Server
{
    public class OLD_UserLicenseInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// The handler is copied first, so a listener that unsubscribes between the null check and
        /// the call cannot cause a null call.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this,
                    new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler
            PropertyChanged;

        /// <summary>
        /// Static, so listeners hear these events no matter which instance forwarded them; the
        /// forwarders pass null as sender and fresh empty EventArgs.
        /// </summary>
        public static event EventHandler
            AuthenticationRequired;
        public static event EventHandler
            LicenseExpired;
        public static event EventHandler
            LicenseExpiring;
        public static event EventHandler
            LicenseDisabled;

        private static void braviLin_AuthenticationRequired(object sender, EventArgs e)
        {
            AuthenticationRequired?.Invoke(null,
                new EventArgs());
        }
        private static void braviLin_LicenseExpired(object sender, EventArgs e)
        {
            LicenseExpired?.Invoke(null,
                new EventArgs());
        }
        private static void braviLin_LicenseExpiring(object sender, EventArgs e)
        {
            LicenseExpiring?.Invoke(null,
                new EventArgs());
        }
        private static void braviLin_LicenseDisabled(object sender, EventArgs e)
        {
            LicenseDisabled?.Invoke(null,
                new EventArgs());
        }

        /// <summary>
        /// Read live from the SDK on each access and never announced through PropertyChanged.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return
                    braviLin.Client.Sdk.Profile.authenticated;
            }
        }

        /// <summary>
        /// False until the first Update; only Update changes it.
        /// </summary>
        public bool Valid { get; private set; }

        public string Name { get; private set; }
        public string Email { get; private set; }

        public string SerialNumber { get; private set; }

        public string DeviceHash { get; private set; }

        public DateTime ExpirationDate { get; private set; }
        /// <summary>
        /// Fractional days from now, negative once the date has passed; an expiry 36 hours ahead
        /// reads as 1.5. The value moves with the clock, so the PropertyChanged raised in Update
        /// reflects only the moment it was sent.
        /// </summary>
        public double ExpirationDayCount
        {
            get
            {
                return
                    (ExpirationDate.Subtract(DateTime.Now).TotalDays);
            }
        }

        public string Type { get; private set; }

        public string MasterDeviceHash { get; private set; }

        public string MasterEmail { get; private set; }

        public DateTime MasterExpirationDate { get; private set; }
        public double MasterExpirationDayCount
        {
            get
            {
                return
                    (MasterExpirationDate.Subtract(DateTime.Now).TotalDays);
            }
        }

        /// <summary>
        /// Registers the forwarders on the SDK's static events; nothing here removes them.
        /// </summary>
        public OLD_UserLicenseInfo()
        {
            braviLin.Client.Sdk.Profile.url = Parent.RemoteApiUrl;

            braviLin.Client.Sdk.Profile.AuthenticationRequired += braviLin_AuthenticationRequired;
            braviLin.Client.Sdk.Profile.LicenseExpired += braviLin_LicenseExpired;
            braviLin.Client.Sdk.Profile.LicenseExpiring += braviLin_LicenseExpiring;
            braviLin.Client.Sdk.Profile.LicenseDisabled += braviLin_LicenseDisabled;
        }

        public void Refresh()
        {
            braviLin.Client.Sdk.Profile.refresh();
        }

        /// <summary>
        /// Passes true to the SDK reset when Parent.WELSALIX_DEBUG is nonzero, then refreshes;
        /// Update must still be called to copy the new data into the properties.
        /// </summary>
        public void Reset()
        {
            braviLin.Client.Sdk.Profile.reset(Parent.WELSALIX_DEBUG == 0 ? false : true);
            braviLin.Client.Sdk.Profile.refresh();
        }

        /// <summary>
        /// Copies the current SDK profile into the properties; the SDK should be refreshed first,
        /// or the old data is copied again.
        /// </summary>
        public void Update()
        {
            Name = braviLin.Client.Sdk.Profile.License.name;
            Email = braviLin.Client.Sdk.Profile.License.email;

            ExpirationDate = braviLin.Client.Sdk.Profile.License.expires_at;

            // A missing hash becomes an empty string; any other value is upper-cased so it
            // compares without regard to case.
            DeviceHash = (braviLin.Client.Sdk.Profile.Device.device_hash == null ? string.Empty : braviLin.Client.Sdk.Profile.Device.device_hash.ToUpper());

            SerialNumber = (braviLin.Client.Sdk.Profile.Device.serial_number == null ? string.Empty : braviLin.Client.Sdk.Profile.Device.serial_number.ToUpper());

            // The master fields are cleared to empty text and a fixed placeholder date before the
            // branch, so only the Individual case fills them and no values remain from an earlier
            // Update.
            MasterEmail = string.Empty;
            MasterDeviceHash = string.Empty;
            MasterExpirationDate = new DateTime(2001, 1, 1);

            // Exact, case-sensitive match; any other value, including null, leads to Type
            // "Unknown" with Valid false.
            if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Master")
            {
                Type = "Master";

                // license always valid for master device
                //
                Valid = true;
            }
            else if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Individual")
            {
                Type = "Individual";

                MasterEmail = braviLin.Client.Sdk.Profile.Device.master.email;

                MasterDeviceHash = (braviLin.Client.Sdk.Profile.Device.master.device_hash == null ? string.Empty : braviLin.Client.Sdk.Profile.Device.master.device_hash.ToUpper());

                MasterExpirationDate = (DateTime)braviLin.Client.Sdk.Profile.Device.master.expires_at;

                Valid = true;
            }
            else if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Shop")
            {
                Type = "Shop";

                Valid = true;
            }
            else
            {
                Type = "Unknown";

                Valid = false;
            }

            // Valid and IsAuthenticated are not announced, so bindings to them are not told of
            // changes made here.
            OnPropertyChanged("Type");

            OnPropertyChanged("Name");
            OnPropertyChanged("Email");

            OnPropertyChanged("SerialNumber");
            OnPropertyChanged("DeviceHash");
            OnPropertyChanged("ExpirationDate");
            OnPropertyChanged("ExpirationDayCount");

            OnPropertyChanged("MasterEmail");
            OnPropertyChanged("MasterDeviceHash");
            OnPropertyChanged("MasterExpirationDate");
            OnPropertyChanged("MasterExpirationDayCount");
        }

        /// <summary>
        /// Builds "[]", the name, "#" with the serial number, and the type, with double spaces
        /// between the parts; Name "A", serial "X1" and type "Shop" give "[] A  #X1  Shop".
        /// </summary>
        public override string ToString()
        {
            return
                "[" + "]" +
                " " +
                Name + " " +
                " " +
                "#" + SerialNumber + " " +
                " " +
                Type; 
        }
    }
}
