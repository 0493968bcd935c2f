using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware
{
    /// <summary>Versions of the hardware API and of the connected tool's firmware (over General).</summary>
    public static class Version
    {
        public static string HardwareApiVersion
        {
            get { return typeof(General).Assembly.GetName().Version.ToString(4); }
        }

        /// <summary>The firmware version the tool reports; empty when no tool answers.</summary>
        public static string FirmwareiVersion
        {
            get
            {
                string version;
                return General.GetFirmwareVersion(out version) == 0 ? version : string.Empty;
            }
        }
    }
}
