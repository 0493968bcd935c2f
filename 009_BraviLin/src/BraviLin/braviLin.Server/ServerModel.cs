/*
 * Holds licence and device data for display and data binding. Every property setter stores the
 * value and then raises PropertyChanged with the property's name. There is no check for an
 * unchanged value, so each assignment notifies listeners. ToString gives a three-line text
 * summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace welsaLix.Tools.Server
{
    public class ServerModel : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means that a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region Variables

        private string mEmail = string.Empty;
        private string mName = string.Empty;
        
        /// <summary>
        /// Until ExpirationDate is set, getters and ToString report this fixed default.
        /// </summary>
        private DateTime mExpirationDate = new DateTime(1900, 1, 1);
        private int mExpirationDayCount = 0;
        
        private string mLicenseToolSerialNumber;
        private string mLicenseDeviceHash;
        private string mLicenseMasterDeviceHash;
        private string mLicenseDeviceType;
        
        private string mHardwareToolSerialNumber;
        private bool mServerOperationAllowed = false;
        
        private string mLastUpdate;
        /// <summary>
        /// These lists are public fields as well as the backing stores of BetaProtocols and
        /// BetaLoggers. Adding or removing items through either one changes the same list without
        /// raising PropertyChanged, which fires only when a new list is assigned to the property.
        /// </summary>
        public List<string> mBetaProtocols = new List<string>();
        public List<string> mBetaLoggers = new List<string>();  
        #endregion

        #region Properties

        public string Email
        {
            get { return mEmail; }
            // Assigns first and then notifies, so handlers that read Email see the new value.
            set { mEmail = value; OnPropertyChanged("Email"); }
        }

        public string Name
        {
            get { return mName; }
            set { mName = value; OnPropertyChanged("Name"); }
        }
        
      public DateTime ExpirationDate
      {
         get { return mExpirationDate; }
         set { mExpirationDate = value; OnPropertyChanged("ExpirationDate"); }
      }

      public int ExpirationDayCount
      {
         get { return mExpirationDayCount; }
         set { mExpirationDayCount = value; OnPropertyChanged("ExpirationDayCount"); }
      }

        public string LicenseToolSerialNumber
        {
            get { return mLicenseToolSerialNumber; }
            set { mLicenseToolSerialNumber = value; OnPropertyChanged("LicenseToolSerialNumber"); }
        }

        public string LicenseDeviceHash
        {
            get { return mLicenseDeviceHash; }
            set { mLicenseDeviceHash = value; OnPropertyChanged("LicenseDeviceHash"); }
        }

        public string LicenseMasterDeviceHash
        {
            get { return mLicenseMasterDeviceHash; }
            set { mLicenseMasterDeviceHash = value; OnPropertyChanged("LicenseMasterDeviceHash"); }
        }

        public string LicenseDeviceType
        {
            get { return mLicenseDeviceType; }
            set { mLicenseDeviceType = value; OnPropertyChanged("LicenseDeviceType"); }
        }

        public string HardwareToolSerialNumber
        {
            get { return mHardwareToolSerialNumber; }
            set { mHardwareToolSerialNumber = value; OnPropertyChanged("HardwareToolSerialNumber"); }
        }

        public bool ServerOperationAllowed
        {
            get { return mServerOperationAllowed; }
            set { mServerOperationAllowed = value; OnPropertyChanged("ServerOperationAllowed"); }
        }

        public string LastUpdate
        {
            get { return mLastUpdate; }
            set { mLastUpdate = value; OnPropertyChanged("LastUpdate"); }
        }
        
        /// <summary>
        /// The setter stores the given list reference; a null assignment is kept and read back as
        /// null.
        /// </summary>
        public List<string> BetaProtocols
        {
            get { return mBetaProtocols; }
            set { mBetaProtocols = value; OnPropertyChanged("BetaProtocols"); }
        }

        public List<string> BetaLoggers
        {
            get { return mBetaLoggers; }
            set { mBetaLoggers = value; OnPropertyChanged("BetaLoggers"); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// This method is required for using the current object as bindingSource in a message control.
        /// </summary>
        public override string ToString()
        {
            
            // Joins three lines with \n: the licensed serial, the expiration date in
            // year-month-day form and the licence type; a null serial or type prints as nothing.
            // The custom pattern is applied with CurrentCulture's calendar, so under a culture
            // whose default calendar is not Gregorian the printed year differs.
            return string.Empty
            + "* BSR licencié : " + LicenseToolSerialNumber +  "\n"
            + "* Date Expiration (YYYY-MM-DD) : " + ExpirationDate.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) +  "\n"
            + "* Type de Licence : " + LicenseDeviceType;
        }
        
        #endregion
    }
}
