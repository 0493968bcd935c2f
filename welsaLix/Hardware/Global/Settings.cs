// Settings and command ids of the UCI API (welsaLix.Hardware.Global), declared nowhere in the first commit.
namespace welsaLix.Hardware.Global
{
    /// <summary>Defaults of the CCP master; values are those 008 CanCalibrationProtocol hard-codes.</summary>
    public static class GeneralSettings
    {
        public const uint TxRxTimeout = 1000;                       // ms
        public static double CalibrationProtocolLongTimeout = 50000; // ms
        public static byte DefaultBusNumber = 0;
        public static uint Speed = 1000000;                         // bit/s
        public static byte CalibrationProtocolPayloadSize = 5;
        public static bool IsBigEndian = true;
        public static byte ExtAddr = 0;
        public static bool CAN_acceleration = true;
    }

    public class UCICommandDefinition
    {
        /// <summary>UCI commands of the J1850 and script layers (= FtdiInterface.CommandResponseByte J1850_* and SCRIPT_*), and the script sizes.</summary>
        public enum UCI_Command : uint
        {
            UCI_CMD_J1850_INIT = 0x3100,
            UCI_CMD_J1850_SEND = 0x3101,
            UCI_CMD_J1850_READ = 0x3102,
            UCI_CMD_J1850_CLEAR_TX_BUFFER = 0x3103,
            UCI_CMD_J1850_CLEAR_RX_BUFFER = 0x3104,
            UCI_CMD_J1850_SET_CONFIG = 0x3105,
            UCI_CMD_J1850_GET_CONFIG = 0x3106,
            UCI_CMD_SCRIPT_UPLOAD = 0x8000,
            UCI_CMD_SCRIPT_EXECUTE = 0x8001,
            UCI_CMD_SCRIPT_RESET = 0x8002,
            UCI_CMD_SCRIPT_STOP = 0x8003,
            UCI_CMD_SCRIPT_INTEGRITY_CHECK = 0x8004,
            UCI_CMD_SCRIPT_UPLOAD_AND_CHECK_SIGNATURE = 0x8005,
            // sizes
            UCI_CMD_SCRIPT_CHUNK_SIZE = 0xF0,           // a chunk fits the 254-byte command payload
            UCI_CMD_SCRIPT_RSA_SIGNATURE_LEN = 256,
            UCI_CMD_SCRIPT_MAX_SIZE = 0x10000,
        }
    }
}
