// Error codes and last-error text of the UCI API (welsaLix.Hardware.Global), declared nowhere in the first commit.
using System;

namespace welsaLix.Hardware.Global
{
    public class ErrorType
    {
        /// <summary>Status codes: SAE J2534 values, then the UCI's own (host side) codes.</summary>
        public enum J2534_Status : uint
        {
            STATUS_NOERROR = 0x00,
            ERR_NOT_SUPPORTED = 0x01,
            ERR_INVALID_CHANNEL_ID = 0x02,
            ERR_INVALID_IOCTL_VALUE = 0x05,
            ERR_FAILED = 0x07,
            FAILED = 0x07,
            DEVICE_NOT_CONNECTED = 0x08,
            ERR_INVALID_MSG = 0x0A,
            ERR_BUFFER_EMPTY = 0x10,
            ERR_BUFFER_OVERFLOW = 0x12,
            // UCI codes (values chosen above the J2534 range)
            INTERFACE_NOT_OPENED = 0x20,
            COMMAND_FAILED = 0x21,
            SUSPECTED_BREAK = 0x22,
            DATA_CORRUPTED = 0x23,
            GENERAL_ERROR = 0x24,
            ILLEGAL_DATA_PACKET = 0x25,
            STATUS_EC_ERR_CHK_32 = 0x26,
            CMD_PAYLOAD_TOO_LONG = 0x27,
        }

        // Return codes of the TP2.0 layer
        public const int OK = 0;
        public const int CommunicationException = 1;
        public const int TimeOut = 2;
        public const int CommandTimeout = 3;
        public const int InvalidData = 4;
        public const int ExceptionInvalidParameter = 5;
        public const int ObjectNotFound = 6;

        // Scripting
        public const uint UCI_RESPONSE_TIMEOUT = 5000;      // ms
        public const uint UCI_OPERATION_FAILED = 0x30;
        public const uint USB_OPERATION_UPDATE_FAILED = 0x31;
        public const uint RSA_INCORRECT_SIGN = 0x32;

        // DAP
        public const string globalErrorDescriptionNo = "No error";
        public const string globalErrorDescriptionDAP_RX_EMPTY = "DAP: nothing received";
        public const string globalErrorDescriptionWrongDataSize = "Wrong data size";

        /// <summary>Text of the last error of the hardware layer.</summary>
        public static string LastError { get; set; } = "";

        public static string GetLastHardwareErrorDescription()
        {
            return LastError;
        }
    }

    /// <summary>Errors of the UART-over-CAN layer.</summary>
    public enum ErrorCode
    {
        NO_ERROR = 0,
        UART_CAN_INVALID_MESSAGE_FORMAT,
        VALUE_ERROR,
        UART_CAN_INVALID_FORMAT_BITS,
        UART_CAN_INVALID_CHECK_SUM,
        OPERATION_TIMEOUT,
    }

    /// <summary>Errors of the K-line UART layer.</summary>
    public enum UartMessageErrorCode : uint
    {
        ERR_UART_OK = 0,
        ERR_UART_BAD_ARGUMENT,
        ERR_UART_DATA_MALFORMED,
        ERR_UART_NOT_IMPLEMENTED,
        ERR_UART_RX_BAD_FBYTE,
        ERR_UART_BAD_CHECKSUM,
        ERR_UART_RX_TIMEOUT = 0x10,
    }

    public enum ReturnStatus : uint
    {
        OK = 0,
        FAILED = 1,
        STATUS_INVALID_PARAMTER = 2,
    }

    public enum MessageResult : uint
    {
        MR_NOERROR = 0,
        MR_ERROR_INVALID_PARAMETER = 1,
        MR_ERROR_LIB_CALL = 2,
    }

    public static class StringSeparators
    {
        /// <summary>Separates the parts of a firmware version text ("V.1.2").</summary>
        public static readonly char[] VersionSeparator = { '.' };
    }

    public static class Define
    {
        public const int TICKS_100MS = 100;
    }

    public class CanBaudrate
    {
        /// <summary>CAN bit rates; the value is the rate in bit/s.</summary>
        public enum CAN_BAUDRATE : uint
        {
        }

        /// <summary>CAN-FD slow/fast phase pairs.</summary>
        public enum CAN_BAUDRATE_FD : uint
        {
            Slow500K_Fast2Mb,
            Slow800K_Fast2Mb,
            Slow1Mb_Fast2Mb,
            Slow500K_Fast4Mb,
            Slow800K_Fast4Mb,
            Slow1Mb_Fast4Mb,
            Slow500K_Fast5Mb,
            Slow800K_Fast5Mb,
            Slow1Mb_Fast5Mb,
        }
    }
}
