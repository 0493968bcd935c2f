using System.Configuration;

namespace welsaLix.Properties
{
    /// <summary>User settings of the program, kept between sessions.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Write jobs leave the checksum as it is (slave protocols).</summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool bDisableChecksumCorrection
        {
            get { return (bool)this["bDisableChecksumCorrection"]; }
            set { this["bDisableChecksumCorrection"] = value; }
        }

        /// <summary>The lifetime last chosen in the file manager.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int cbxExpirationTimeCurrentIndex
        {
            get { return (int)this["cbxExpirationTimeCurrentIndex"]; }
            set { this["cbxExpirationTimeCurrentIndex"] = value; }
        }
    }
}
