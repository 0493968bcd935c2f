// Missing half of FtdiInterface (the first commit's file is its other half): the nested ids, codes and timeouts its callers use.
namespace welsaLix.Hardware.UCI.Base
{
    public partial class FtdiInterface
    {
        /// <summary>Baud rates of channel A (the bootloader UART).</summary>
        public enum Baudrate : uint
        {
            mFT_BAUD_12000000 = 12000000,
        }

        // Device indexes (0 = channel A, bootloader; 1 = channel B, application): every API command goes to channel B.
        public enum CommandRequestByte : byte { CommandCode_Request = 1 }
        public enum Exec : uint { EXEC_WRITE = 1 }
        public enum InterfaceType : int { te0010 = 1 }
        public const int LoggerBase = 1;

        /// <summary>Response timeouts in ms.</summary>
        public enum Timeout : uint
        {
            Timeout_1sec = 1000,
            Timeout_5sec = 5000,
            IpcDefault = 1000,
            SerialDefault = 1000,
        }

        public const uint DefaultCmdTimeout = 1000;             // ms
        public const uint FTDI_TIMEOUT_MS = 500;
        public const int MAX_OUT_INSIDE_DATA_LEN = 254;         // the command payload limit of ItoHardwareUci_SendWaitResponse

        // Return codes of the TP2.0 / UART-over-GPIO layers: 0 = success, the others the J2534 status they report
        public const uint COMM_OK = 0;
        public const uint ERR_RX_ID = (uint)Global.ErrorType.J2534_Status.DATA_CORRUPTED;
        public const uint ERR_RECEIVE_TIMEOUT = (uint)Global.ErrorType.J2534_Status.SUSPECTED_BREAK;
        public const uint ERR_CHECK_IN_DATA_BOUNDARY = (uint)Global.ErrorType.J2534_Status.ERR_INVALID_MSG;

        public enum Ftd2xxReturnCode : uint
        {
            FT_OK = 0,
            FT2XX_INVALID_ARGS = 0x40,
            FT2XX_BUFFER_NOT_SENT,
            FT_FAILED_TO_WRITE,
            FT_FAILED_TO_READ,
            FT2XX_NOT_SUPPORTED,
            FT2XX_FAILED_CHECKSUM,
            FT2XX_IO_ERROR,
        }

        /// <summary>Data-logger sub-commands (= General.SpecialSequence LOGGER_*; 2A and AA are service ids).</summary>
        public enum LoggerCmd1Types : ushort
        {
            LOGGER_SET_IDENTIFY = 0x1000,
            LOGGER_PREMIDSUFFIX = 0x1001,
            LOGGER_KWP_LOG_MODE_21 = 0x1010,
            LOGGER_KWP_LOG_MODE_22 = 0x1011,
            LOGGER_UDS_LOG_MODE_22 = 0x1012,
            LOGGER_KWP_PREPARE_MODE_2C = 0x1013,
            LOGGER_UDS_PREPARE_MODE_2C = 0x1014,
            LOGGER_GM_PREPARE_MODE_2C = 0x1015,
            LOGGER_PREPARE_MODE_23 = 0x1016,
            LOGGER_GROUPS_MODE_23 = 0x1017,
            LOGGER_KWP_LOG_MODE_23 = 0x1018,
            LOGGER_UDS_LOG_MODE_23 = 0x1019,
            LOGGER_UDS_LOG_MODE_2A = 0x2A,
            LOGGER_GM_LOG_MODE_AA = 0xAA,
        }

        /// <summary>Sends a command to the device with the given index (as uint, as the UART-over-CAN layer passes it).</summary>
        public static uint SendAndWaitResponse(uint deviceIdx, CommandResponseByte FctAndSubFct, byte[] SubFctPayload, out byte[] ResponsePayload, uint timeout = 5000)
        {
            return SendAndWaitResponse((int)deviceIdx, FctAndSubFct, SubFctPayload, out ResponsePayload, timeout);
        }
    }
}
