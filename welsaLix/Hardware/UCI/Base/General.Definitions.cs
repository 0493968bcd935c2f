// Missing half of General and the ids it uses (welsaLix.Hardware.UCI.Base).
namespace welsaLix.Hardware.UCI.Base
{
    public partial class General
    {
        /// <summary>Longest wait of AskForInterfaceClose for the status loop to close and reopen the device.</summary>
        public const uint SOFTWARE_RESET_MAXIMUM_WAIT_TIME_MS = 10000;
    }

    /// <summary>Serial channels of the UCI (device index of FtdiInterface): unit commands go to channel B.</summary>
    public enum CommunicationSerialBus
    {
        LegacyDefaultSerialBus = 1,
    }

    /// <summary>Sub-commands of cmd_b0_Ext_ReadSerialNumber.</summary>
    public enum ExtendedCommandsIds : byte
    {
        ReadSerialNum = 0x01,
    }

    /// <summary>Unit commands (= FtdiInterface.CommandResponseByte UNIT_INFO_*).</summary>
    public static class Extended
    {
        public const ushort ResetWarnings = (ushort)FtdiInterface.CommandResponseByte.UNIT_INFO_RST_WARNING;
        public const ushort GetFwVersion = (ushort)FtdiInterface.CommandResponseByte.UNIT_INFO_GET_FW_VERSION;
    }
}
