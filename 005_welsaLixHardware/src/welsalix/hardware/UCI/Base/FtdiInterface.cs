/*
 * Drives a two-channel FTDI USB device that carries a framed command/response protocol.
 * OpenInterface finds the channel whose description is "uci module A" or "uci module B", opens it
 * by serial number and configures it, and the raw helpers send, read, purge, and switch channel B
 * into MPSSE mode. SendAndWaitResponse is the main entry: channel A frames a one-byte command with
 * a big-endian length and CRC, while channel B frames a function/subfunction pair and checks the
 * echo, status word and warning flags of the reply. Both paths write, then block on a per-channel
 * ManualResetEvent that FlushFtdiBuffer registers for received characters, then poll the driver
 * queue until the length header says the frame is complete. All state is static and shared: the
 * device array, events, lock, last-error fields behind the ErrorType.LastError text, the command
 * mode and the multi-command queue, which ExecuteMultiCommands ships as one MULTICOMMAND_EXECUTE
 * request.
 */
using welsaLix.Hardware.Global;
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace welsaLix.Hardware.UCI.Base
{
    public partial class FtdiInterface
    {
        /// <summary>
        /// Outgoing channel B command: Function becomes the high byte and SubFunction the low byte
        /// of a CommandResponseByte value, and Data is the payload placed between them and the CRC
        /// in the frame built by ItoHardwareUci_SendCommandWaitResponse or in a queued
        /// multi-command entry.
        /// </summary>
        public class UCICommand_t
        {
            public byte Function;
            public byte SubFunction;
            /// <summary>
            /// Must not be null, because both the frame builder and the multi-command queue read
            /// Data.Length; ItoHardwareUci_SendWaitResponse refuses payloads over 254 bytes before
            /// it is assigned.
            /// </summary>
            public byte[] Data;
        }

        /// <summary>
        /// Parsed channel B reply, filled by ItoHardwareUci_ExtractUciResponseFromRawMessage from a
        /// frame laid out as length (2 bytes), Status (2), Function, SubFunction, two bytes that
        /// are not read, Data, and CRC (2).
        /// </summary>
        public class UCIResponse_t
        {
            /// <summary>
            /// The low byte is the J2534 status code returned to the caller. Bit 0x8000 makes
            /// ItoHardwareUci_ProcessStatus fetch a device warning, and bit 0x4000 makes it purge
            /// channel B.
            /// </summary>
            public ushort Status;
            public byte Function;
            public byte SubFunction;
            /// <summary>
            /// Frame length minus 10. For a 12-byte frame DataLen is 2, and
            /// ItoHardwareUci_SendWaitResponse copies exactly this many bytes to the caller.
            /// </summary>
            public uint DataLen;
            public byte[] Data;
        }

        /// <summary>
        /// Two-byte values carry a function in the high byte and a subfunction in the low byte for
        /// channel B, while channel A sends only the low byte. So CommandId_Identification (0xF0)
        /// goes out on A as 0xF0 and on B as function 0x00, subfunction 0xF0. Several names share a
        /// value, for example RESERVED_00 and INVALID_00, or the aliases at the end. For a shared
        /// value .NET does not promise which name ToString returns, so error texts built from it
        /// may show any of the aliases.
        /// </summary>
        public enum CommandResponseByte : ushort
        {
            RESERVED_00 = 0x0000,

            PERIODIC_TASKS_CTRL = 0x0102,

            UNIT_INFO_GETCOMPTIME = 0x0200,

            UNIT_INFO_PING = 0x0205,
            UNIT_INFO_RST_WARNING = 0x0204,
            UNIT_INFO_GET_FW_VERSION = 0x0206,

            DEBUG_CHRONO_CONTROL = 0x0207,

            INVALID_00 = 0x00,

            USB_TEST = 0x01,
            TIMED_HACK = 0x02,
            HWCRYPT_GET_RANDOM = 0x03,
            HWCRYPT_LEVEL01 = 0x04,
            SPECIAL_SEQUENCE = 0x05,
            GET_FW_COMP_TIME = 0x06,
            HWCRYPT_AES = 0x07,

            ACAN_TRANSMIT = 0x10_00,
            ACAN_RECEIVE = 0x10_01,
            ACAN_CLEAR_TX = 0x10_02,
            ACAN_CLEAR_RX = 0x10_03,
            ACAN_SET_CONFIG = 0x10_04,
            ACAN_GET_CONFIG = 0x10_05,
            ACAN_RESET_FILTERS = 0x10_06,
            ACAN_SET_FILTERS = 0x10_07,
            ACAN_START_PERIOD_MSG = 0x10_08,
            ACAN_STOP_PERIOD_MSG = 0x10_09,
            ACAN_GET_ERROR = 0x10_0A,
            ACAN_INIT = 0x10_0B,
            ACAN_ABORT = 0x10_0C,
            ACAN_WAITCHECKRX = 0x10_0D,
            ACAN_LOAD = 0x10_0E,
            ACAN_SET_SPECIAL_SEQUENCE = 0x10_0F,
            BCAN_TRANSMIT = 0x11_00,
            BCAN_RECEIVE = 0x11_01,
            BCAN_CLEAR_TX = 0x11_02,
            BCAN_CLEAR_RX = 0x11_03,
            BCAN_SET_CONFIG = 0x11_04,
            BCAN_GET_CONFIG = 0x11_05,
            BCAN_RESET_FILTERS = 0x11_06,
            BCAN_SET_FILTERS = 0x11_07,
            BCAN_START_PERIOD_MSG = 0x11_08,
            BCAN_STOP_PERIOD_MSG = 0x11_09,
            BCAN_GET_ERROR = 0x11_0A,
            BCAN_INIT = 0x11_0B,
            BCAN_ABORT = 0x11_0C,
            BCAN_WAITCHECKRX = 0x11_0D,
            BCAN_LOAD = 0x11_0E,
            BCAN_SET_SPECIAL_SEQUENCE = 0x11_0F,

            ISOTP_A_TX = 0x12_00,
            ISOTP_A_RX = 0x12_01,
            ISOTP_A_CLEAR_TX_BUFFER = 0x12_02,
            ISOTP_A_CLEAR_RX_BUFFER = 0x12_03,
            ISOTP_A_SET_CONFIG = 0x12_04,
            ISOTP_A_GET_CONFIG = 0x12_05,
            ISOTP_A_SET_FILTER = 0x12_06,
            ISOTP_A_RESET_FILTERS = 0x12_07,
            /// <summary>
            /// Same value as ISOTP_A_RESET_FILTERS (0x1207), so the two cannot be told apart once
            /// converted; the B pair below repeats this at 0x1307.
            /// </summary>
            ISOTP_A_DIS_FILTER = 0x12_07,
            ISOTP_B_TX = 0x13_00,
            ISOTP_B_RX = 0x13_01,
            ISOTP_B_CLEAR_TX_BUFFER = 0x13_02,
            ISOTP_B_CLEAR_RX_BUFFER = 0x13_03,
            ISOTP_B_SET_CONFIG = 0x13_04,
            ISOTP_B_GET_CONFIG = 0x13_05,
            ISOTP_B_SET_FILTER = 0x13_06,
            ISOTP_B_RESET_FILTERS = 0x13_07,
            ISOTP_B_DIS_FILTER = 0x13_07,
            TP20_A_TX = 0x14_00,
            TP20_A_RX = 0x14_01,
            TP20_A_CLEAR_TX_BUFFER = 0x14_02,
            TP20_A_CLEAR_RX_BUFFER = 0x14_03,
            TP20_A_SET_CONFIG = 0x14_04,
            TP20_A_GET_CONFIG = 0x14_05,
            TP20_A_CONNECT = 0x14_06,
            TP20_A_DISCONNECT = 0x14_07,
            TP20_A_GET_CH_CONN_STATE = 0x14_08,
            TP20_A_GET_COMM_STATE = 0x14_09,
            TP20_A_FORCE_A3 = 0x14_0A,
            TP20_A_DECREMENT_SN = 0x14_0B,
            ISOTP_TX_SYNCH = 0x15_00,
            ISOTP_RX_SYNCH = 0x15_01,

            UART_KLINE_INIT = 0x20_00,
            UART_KLINE_TX = 0x20_01,
            UART_KLINE_RX = 0x20_02,
            UART_KLINE_CLEAR_TX_BUFFER = 0x20_03,
            UART_KLINE_CLEAR_RX_BUFFER = 0x20_04,
            UART_KLINE_SET_CONFIG = 0x20_05,
            UART_KLINE_GET_CONFIG = 0x20_06,
            UART_CAN_INIT = 0x21_00,
            UART_CAN_TX = 0x21_01,
            UART_CAN_RX = 0x21_02,
            UART_CAN_CLEAR_TX_BUFFER = 0x21_03,
            UART_CAN_CLEAR_RX_BUFFER = 0x21_04,
            UART_CAN_SET_CONFIG = 0x21_05,
            UART_CAN_GET_CONFIG = 0x21_06,
            UART_GPIO_INIT = 0x22_00,
            UART_GPIO_TX = 0x22_01,
            UART_GPIO_RX = 0x22_02,
            UART_GPIO_CLEAR_TX_BUFFER = 0x22_03,
            UART_GPIO_CLEAR_RX_BUFFER = 0x22_04,
            UART_GPIO_SET_CONFIG = 0x22_05,
            UART_GPIO_GET_CONFIG = 0x22_06,
            DAP_INIT = 0x30_00,
            DAP_TX = 0x30_01,
            DAP_RX = 0x30_02,
            DAP_CLEAR_TX_BUFFER = 0x30_03,
            DAP_CLEAR_RX_BUFFER = 0x30_04,
            DAP_SET_CONFIG = 0x30_05,
            DAP_GET_CONFIG = 0x30_06,
            DAP_BLOCK_TRANSFERT = 0x30_07,
            DAP_SPECIALSEQ = 0x30_08,
            J1850_INIT = 0x31_00,
            J1850_TX = 0x31_01,
            J1850_RX = 0x31_02,
            J1850_CLEAR_TX_BUFFER = 0x31_03,
            J1850_CLEAR_RX_BUFFER = 0x31_04,
            J1850_SET_CONFIG = 0x31_05,
            J1850_GET_CONFIG = 0x31_06,
            /// <summary>
            /// These single-byte codes have a zero high byte, so on channel B they go out as
            /// function 0x00 with the code as subfunction. They do not collide with the GPIO_RAW
            /// values, which start at 0x5000.
            /// </summary>
            SPI_INIT = 0x50,
            SPI_TX = 0x51,
            SPI_RX = 0x52,
            SPI_CLEAR_TX_BUFFER = 0x53,
            SPI_CLEAR_RX_BUFFER = 0x54,
            SPI_CLEAR_SET_CONFIG = 0x55,
            SPI_EXIT = 0x56,
            SERIAL_SPECIAL_SEQUENCE = 0x57,
            ETH_TRANSMIST = 0x60,
            FLX_TRANSMIST = 0x70,
            FLEXTP_TRANSMIT = 0xA0,

            GPIO_RAW_RESET = 0x50_00,
            GPIO_RAW_SET_LEVEL = 0x50_01,
            GPIO_RAW_ALL_HZ = 0x50_02,
            PWM_SET = 0x51_00,
            GPIO_SET_CONFIG = 0x51_01,
            GPIO_GET_CONFIG = 0x51_02,
            POWER_SUPPLY_SET = 0x52_00,
            POWER_SUPPLY_PWM = 0x52_01,
            GPIO_GET_ADC = 0x58_00,

            SCRIPT_REGISTER = 0x80_00,
            SCRIPT_EXECUTE = 0x80_01,
            SCRIPT_RESET = 0x80_02,
            SCRIPT_STOP = 0x80_03,
            SCRIPT_INTEGRITY = 0x80_04,
            SCRIPT_VALIDITY = 0x80_05,

            MULTICOMMAND_EXECUTE = 0x81_00,

            FIRMWARE_GETVERSION = 0xF0,
            FIRMWARE_REPROGRAM = 0xF1,
            FIRMWARE_HASH_BLOCK = 0xF2,
            FIRMWARE_ENCRYPTION = 0xF3,
            FIRMWARE_CALL_ASW = 0xF4,

            COMMAND_ACK = 0xFC,
            COMMAND_ERROR = 0xE0,
            INVALID_FF = 0xFF,

            // Names the callers use for the codes above
            CommandId_Identification = FIRMWARE_GETVERSION,
            CommandId_Flash = FIRMWARE_REPROGRAM,
            CommandId_FirmwareHash = FIRMWARE_HASH_BLOCK,
            CommandId_Jump = FIRMWARE_CALL_ASW,
            CommandId_Initialize = PERIODIC_TASKS_CTRL,
            CommandId_Debug = DEBUG_CHRONO_CONTROL,
            cmd_b0_PingRequest = UNIT_INFO_PING,
            /// <summary>
            /// The only alias given a literal; every other alias takes the value of a member
            /// defined above. Changing a base member's value therefore moves its aliases with it.
            /// </summary>
            cmd_b0_Ext_ReadSerialNumber = 0x0201,
            cmd_b0_Ext_GetFirmwareBuildDate = UNIT_INFO_GETCOMPTIME,
            LOGGER_RES = ACAN_SET_SPECIAL_SEQUENCE,
            CmdBusACan_Response = ACAN_INIT,
            CmdBusACanTxClear_Response = ACAN_CLEAR_TX,
            CmdBusACanRxClear_Response = ACAN_CLEAR_RX,
            CmdBusACanTxClrError_Response = ACAN_GET_ERROR,
            CmdBusACanSetConfiguration_Response = ACAN_SET_CONFIG,
            CmdBusACanGetConfiguration_Response = ACAN_GET_CONFIG,
            CmdBusASetHwFilterList_Response = ACAN_RESET_FILTERS,
            CmdBusASetHwFilter_Response = ACAN_SET_FILTERS,
            CmdBusACanLoadPrtcData_Response = ACAN_LOAD,
            CmdBusACanTxAbort_Response = ACAN_ABORT,
            CmdBusACanRxWaitAndChkScript_Response = ACAN_WAITCHECKRX,
            CmdBusACanTxPeriodicMsgStart_Response = ACAN_START_PERIOD_MSG,
            CmdBusACanTxPeriodicMsgStop_Response = ACAN_STOP_PERIOD_MSG,
            CmdBusBCan_Response = BCAN_INIT,
            CmdBusBCanTxClear_Response = BCAN_CLEAR_TX,
            CmdBusBCanRxClear_Response = BCAN_CLEAR_RX,
            CmdBusBCanTxClrError_Response = BCAN_GET_ERROR,
            CmdBusBCanSetConfiguration_Response = BCAN_SET_CONFIG,
            CmdBusBCanGetConfiguration_Response = BCAN_GET_CONFIG,
            CmdBusBSetHwFilterList_Response = BCAN_RESET_FILTERS,
            CmdBusBSetHwFilter_Response = BCAN_SET_FILTERS,
            CmdBusBCanLoadPrtcData_Response = BCAN_LOAD,
            CmdBusBCanTxAbort_Response = BCAN_ABORT,
            CmdBusBCanRxWaitAndChkScript_Response = BCAN_WAITCHECKRX,
            CmdBusBCanTxPeriodicMsgStart_Response = BCAN_START_PERIOD_MSG,
            CmdBusBCanTxPeriodicMsgStop_Response = BCAN_STOP_PERIOD_MSG,
            CmdCanSend_Response = ACAN_TRANSMIT,
            CmdCanPrtcDataReq_Response = ACAN_RECEIVE,
            CmdCan2Send_Response = BCAN_TRANSMIT,
            CmdCan2PrtcDataReq_Response = BCAN_RECEIVE,
            /// <summary>
            /// These TP20 aliases map to channel A codes only. IncreaseSequenceNr carries the value
            /// of TP20_A_DECREMENT_SN (0x140B).
            /// </summary>
            SetupChannel = TP20_A_CONNECT,
            IsChannelConnected = TP20_A_GET_CH_CONN_STATE,
            CloseChannel = TP20_A_DISCONNECT,
            ClearTxBuffer = TP20_A_CLEAR_TX_BUFFER,
            ClearRxBuffer = TP20_A_CLEAR_RX_BUFFER,
            SetConfiguration = TP20_A_SET_CONFIG,
            GetConfiguration = TP20_A_GET_CONFIG,
            SwitchA3 = TP20_A_FORCE_A3,
            IncreaseSequenceNr = TP20_A_DECREMENT_SN,
            SendMessageWithTp20 = TP20_A_TX,
            BlockingReceiveMessageWithTp20 = TP20_A_RX,
            UART_KLINE_INIT_cmd = UART_KLINE_INIT,
            UART_KLINE_CLEAR_TX_BUFFER_cmd = UART_KLINE_CLEAR_TX_BUFFER,
            UART_KLINE_CLEAR_RX_BUFFER_cmd = UART_KLINE_CLEAR_RX_BUFFER,
            UART_KLINE_WRITE_CONFIG_cmd = UART_KLINE_SET_CONFIG,
            UART_KLINE_READ_CONFIG_cmd = UART_KLINE_GET_CONFIG,
            UART_KLINE_SEND_MSG_cmd = UART_KLINE_TX,
            UART_KLINE_READ_MSG_cmd = UART_KLINE_RX,
            UART_GPIO_INIT_cmd = UART_GPIO_INIT,
            UART_GPIO_CLEAR_TX_BUFFER_cmd = UART_GPIO_CLEAR_TX_BUFFER,
            UART_GPIO_CLEAR_RX_BUFFER_cmd = UART_GPIO_CLEAR_RX_BUFFER,
            UART_GPIO_WRITE_CONFIG_cmd = UART_GPIO_SET_CONFIG,
            UART_GPIO_READ_CONFIG_cmd = UART_GPIO_GET_CONFIG,
            UART_GPIO_SEND_MSG_cmd = UART_GPIO_TX,
            UART_GPIO_READ_MSG_cmd = UART_GPIO_RX,
            /// <summary>
            /// The UART_GPIO_OVER_* aliases repeat the *_cmd aliases above with identical values,
            /// so either spelling sends the same code.
            /// </summary>
            UART_GPIO_OVER_GPIO_INITIALIZE_REQUEST = UART_GPIO_INIT,
            UART_GPIO_OVER_GPIO_CLEAR_TX_QUEUE_REQUEST = UART_GPIO_CLEAR_TX_BUFFER,
            UART_GPIO_OVER_GPIO_CLEAR_RX_BUFFER_REQUEST = UART_GPIO_CLEAR_RX_BUFFER,
            UART_GPIO_OVER_GPIO_SET_CONFIG_REQUEST = UART_GPIO_SET_CONFIG,
            UART_GPIO_OVER_GPIO_GET_CONFIG_REQUEST = UART_GPIO_GET_CONFIG,
            UART_GPIO_OVER_GPIO_TX_TRANSFER_REQUEST = UART_GPIO_TX,
            UART_GPIO_OVER_GPIO_RX_TRANSFER_REQUEST = UART_GPIO_RX,
            UART_GPIO_OVER_KLINE_INITIALIZE_REQUEST = UART_KLINE_INIT,
            UART_GPIO_OVER_KLINE_CLEAR_TX_QUEUE_REQUEST = UART_KLINE_CLEAR_TX_BUFFER,
            UART_GPIO_OVER_KLINE_CLEAR_RX_BUFFER_REQUEST = UART_KLINE_CLEAR_RX_BUFFER,
            UART_GPIO_OVER_KLINE_SET_CONFIG_REQUEST = UART_KLINE_SET_CONFIG,
            UART_GPIO_OVER_KLINE_GET_CONFIG_REQUEST = UART_KLINE_GET_CONFIG,
            UART_GPIO_OVER_KLINE_TX_TRANSFER_REQUEST = UART_KLINE_TX,
            UART_GPIO_OVER_KLINE_RX_TRANSFER_REQUEST = UART_KLINE_RX,
            DAP_INIT_REQ = DAP_INIT,
            DAP_CMD_REQ = DAP_TX,
            DAP_RX_REQ = DAP_RX,
            DAP_CLR_TX_BUFFER = DAP_CLEAR_TX_BUFFER,
            DAP_CLR_RX_BUFFER = DAP_CLEAR_RX_BUFFER,
            DAP_SET_CONFIG_REQ = DAP_SET_CONFIG,
            DAP_GET_CONFIG_REQ = DAP_GET_CONFIG,
            DAP_BLOCK_WR_REQ = DAP_BLOCK_TRANSFERT,
            UCI_SEQUENCE_REQ = DAP_SPECIALSEQ,
        }

        /// <summary>
        /// Warning codes read from byte 0 of the reply to the warning query in
        /// ItoHardwareUci_ReadLastWarning. Members after NO_WARNING count up from 1, so OVERCURRENT
        /// is 1 and CANB_RX_OVERFLOW is 8; any other byte is shown as an unknown warning in hex.
        /// </summary>
        private enum UCIWarningCode_e : byte
        {
            NO_WARNING = 0x00,
            OVERCURRENT,
            OS_OVERCHARGE,
            NOT_LOCKED,
            WATCHDOG_RESET,
            CANA_BOFF_RECOVERED,
            CANB_BOFF_RECOVERED,
            CANA_RX_OVERFLOW,
            CANB_RX_OVERFLOW,
        }

        // COM port types
        private const int COM_TYPE_A = 0;
        /// <summary>
        /// COM_TYPE_A (0) and this constant (1) are the indexes of channel A and channel B in
        /// arrayDeviceOpen and FtdiDataReceived. OpenInterface compares its idx against them to
        /// choose the port setup.
        /// </summary>
        private const int COM_TYPE_B = 0x01;
        private const int COM_TYPE_FTDI_A = 1;
        private const int COM_TYPE_FTDI_B = 2;
        private const int INTERF_FTDI_B = 2;
        private const int FLASH_PROGRAM_TIMEOUT = 5112;
        private const int FLASH_PROGRAM_TIMEOUT_ST7 = 5114;
        /// <summary>
        /// Writes the same ErrorType.LastError text as J2534Error_Description, so whichever was
        /// assigned last is what GetUCICommandErrorDescription returns. The setter appends the
        /// value FTDI_LastError holds at that moment, and assigning FTDI_LastError afterwards does
        /// not change the stored text. Assigning an empty string still stores the prefix and the
        /// status.
        /// </summary>
        private static string FTDIError_Description
        {
            get
            {
                return ErrorType.LastError;
            }
            set
            {
                ErrorType.LastError = ("Error from FTDI - " + value) +
                                     ", FT_STATUS=" + FTDI_LastError.ToString();
            }
        }
        /// <summary>
        /// Prefixes the text with J2534_Context and appends uci_LastError as it stands when the
        /// setter runs, so the order of assignments at each call site decides which status appears.
        /// J2534_Context is set to "B" for each channel B command and changed by
        /// ItoHardwareUci_ProcessStatus. The channel A path never sets it, so channel A texts carry
        /// whatever context the last channel B command left.
        /// </summary>
        private static string J2534Error_Description
        {
            get
            {
                return ErrorType.LastError;
            }
            set
            {
                ErrorType.LastError = J2534_Context + value +
                                     ", J2534_STATUS=" + uci_LastError.ToString();
            }
        }
        private static string J2534_Context = "";
        private static FT_STATUS FTDI_LastError;
        private static ErrorType.J2534_Status uci_LastError = 0;         //contains last J2534 error
        /// <summary>
        /// Slots are created lazily by OpenInterface, and every other method dereferences its slot
        /// directly, so OpenInterface must have run for that index first. GetDriverVersion and
        /// GetLibraryVersion always use slot 0.
        /// </summary>
        private static FtdiDevice[] arrayDeviceOpen = new FtdiDevice[2];        //array of FTDI devices used (0: channel A, 1: channel B)
        /// <summary>
        /// A ManualResetEvent stays signalled until Reset. That is why each send resets it before
        /// writing, and why the receive loops reset it again when GetEventStatus does not confirm
        /// FT_EVENT_RXCHAR. FlushFtdiBuffer registers the event with the driver: channel B does so
        /// before every command, while channel A depends on an earlier FlushFtdiBuffer(0).
        /// </summary>
        private static EventWaitHandle[] FtdiDataReceived = new EventWaitHandle[]     //Used to know when some data has been received on each port
        {
            new ManualResetEvent(false),
            new ManualResetEvent(false),
        };
        /// <summary>
        /// Channel A takes it around write and receive inside HardwareUci_SendWaitResponse, and
        /// channel B takes it around the whole call in SendAndWaitResponse. Because one object
        /// serves both channels, exchanges entered through SendAndWaitResponse never overlap.
        /// ExecuteMultiCommands calls ItoHardwareUci_SendWaitResponse without taking it.
        /// </summary>
        private static readonly object is_interface_used = new object();        //used to lock the access to the interface when sending commands for asynchronous functions
        /// <summary>
        /// One property for both channels. OpenInterface clears it and then sets it to the serial
        /// of the channel it opens, so after opening A then B it holds B's serial, and after a
        /// failed search it is empty.
        /// </summary>
        public static string FtdiSerialNumber { get; private set; } = "";
        private static UCIWarningCode_e Hardware_UCI_Warning_Code = UCIWarningCode_e.NO_WARNING;
        /// <summary>
        /// Replaced by ItoHardwareUci_ReadLastWarning with a code name or an unknown-code text,
        /// emptied by ClearWarning, and returned by GetWarningDescription.
        /// </summary>
        private static string Hardware_UCI_Warning_Description = "No Warning: please note that very clever ants have made their nest on the hardware.";
        /// <summary>
        /// The command of the exchange in progress, used to name it in timeout and status texts.
        /// ParseUCIStatus_Old replaces it with the command byte echoed in a channel A error reply.
        /// </summary>
        private static CommandResponseByte HardwareUCI_LastCommandResponseByte;

        /// <summary>
        /// Optional receiver for warning notifications. When set, ItoHardwareUci_ProcessStatus
        /// calls ReportProgress(ProgressPercentage, description) on it, and BackgroundWorker throws
        /// InvalidOperationException from ReportProgress unless WorkerReportsProgress is true.
        /// </summary>
        private static BackgroundWorker PendingTasksWorker = null;
        private static int ProgressPercentage = 130;

        /// <summary>
        /// When true, channel B adds 1 to the computed CRC before appending it, wrapping 0xFFFF to
        /// 0x0000. useCHRONO raises the announced frame length by 16 without adding bytes.
        /// </summary>
        private static bool SwapHardwareCrcSum = false;
        private static bool useCHRONO = false;

        /// <summary>
        /// Passing null stops warning reports. colorCode goes unchanged into the percentProgress
        /// argument of ReportProgress (130 by default), so the ProgressChanged handler receives it
        /// as ProgressPercentage.
        /// </summary>
        public static void SetAswWarningWorker(BackgroundWorker warningWorker, int colorCode = 130)
        {
            PendingTasksWorker = warningWorker;
            ProgressPercentage = colorCode;
        }

        /// <summary>
        ///     Returns the error description after calling a Device_xxx function he return ERROR_UCI_COMMAND.
        ///     Please get the error first before calling device_Close or something like that.
        /// </summary>
        /// <returns>
        ///     The information/error string.
        /// </returns>
        public static string GetUCICommandErrorDescription()
        {
            // Reads the shared text that both description properties write; the next send
            // overwrites it at its start, so it must be read before issuing another command.
            return ErrorType.LastError;
        }

        /// <summary>
        ///     Recover the information from FTDI interface is is already opened or not.
        /// </summary>
        /// <param name="idx">
        ///     Index to the device use.
        /// </param>
        /// <returns>
        ///     True if the device is already successfully opened, false if not.
        /// </returns>
        public static bool IsInterfaceOpened(int idx)
        {
            // The null check lets a slot that was never opened report false instead of throwing;
            // an idx outside 0..1 still throws IndexOutOfRangeException.
            return arrayDeviceOpen[idx]?.IsOpen ?? false;
        }

        /// <summary>
        ///     Open up an interface to the COM port with the given index.
        ///     When the device is open use FtdiSerialNumber to retreive the device serial number.
        /// </summary>
        /// <param name="idx">
        ///     Index to the device to open use.
        /// </param>
        /// <returns>
        ///     True if the device passed otherwise false.
        /// </returns>
        public static bool OpenInterface(int idx)
        {
            // The slot's FtdiDevice is created only the first time and reused afterwards, so
            // reopening after CloseInterface goes through the same object.
            if (arrayDeviceOpen[idx] == null)
            {
                arrayDeviceOpen[idx] = new FtdiDevice();
            }

            FT_STATUS ftStatus;
            FtdiDevice ftdiDevice = arrayDeviceOpen[idx];
            // Starts at 0, COM_TYPE_A serving as a zero value, and is filled in by
            // GetNumberOfDevices.
            UInt32 ftdiDeviceCount = (UInt32)COM_TYPE_A;

            // Determine the number of Ftdi devices connected
            ftStatus = ftdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "Open - FTDiChip-CD Interface - GetNumberOfDevices";
                return false;
            }
            // A successful query that finds no device is reported as the J2534 status
            // DEVICE_NOT_CONNECTED rather than as an FTDI status.
            if (ftdiDeviceCount == 0)
            {
                uci_LastError = ErrorType.J2534_Status.DEVICE_NOT_CONNECTED;
                J2534Error_Description = "Open - FTDiChip-CD Interface not found! Please check the USB-link";
                return false; // No device is found
            }

            FtdiDevice.FtdiDeviceInfo[] ftdiDeviceList = new FtdiDevice.FtdiDeviceInfo[ftdiDeviceCount];

            // Any exception from GetDeviceList is folded into FT_DEVICE_NOT_FOUND, so it takes the
            // same failure branch as a bad status.
            try
            {
                ftStatus = ftdiDevice.GetDeviceList(ftdiDeviceList);
            }
            catch
            {
                ftStatus = FT_STATUS.FT_DEVICE_NOT_FOUND;
            }

            // Cleared before the search so the empty-string test after the loop tells whether a
            // match was found; every failure below leaves it empty or as found.
            FtdiSerialNumber = string.Empty;

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "Open - FTDiChip-CD Interface - GetDeviceList";
                FTDI_LastError = ftStatus;
                uci_LastError = ErrorType.J2534_Status.FAILED;

                return false;
            }

            if (ftdiDeviceList is null)
            {
                J2534Error_Description = "Open - ftdi_device_list is null";
                uci_LastError = ErrorType.J2534_Status.DEVICE_NOT_CONNECTED;

                return false;
            }

            // Compares the description exactly with "uci module A" for idx 0 and "uci module B"
            // for any other idx. The first matching entry wins, and its serial number is used to
            // open the device.
            for (int devidx = 0; devidx < ftdiDeviceCount; devidx++)
            {
                if (ftdiDeviceList[devidx].Description == string.Format("uci module {0}", (char)((idx == 0) ? 'A' : 'B')))
                {
                    FtdiSerialNumber = ftdiDeviceList[devidx].SerialNumber;

                    break;
                }
            }

            if (FtdiSerialNumber == string.Empty)
            {
                uci_LastError = ErrorType.J2534_Status.DEVICE_NOT_CONNECTED;
                J2534Error_Description = "Open - Hardware UCI Module not detected.";

                return false;
            }

            // Opening by serial number ties this slot to the device found in the list rather than
            // to its position in the enumeration.
            ftStatus = ftdiDevice.OpenBySerialNumber(FtdiSerialNumber);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "Open - FTDiChip-CD Interface - OpenBySerialNumber";
                FTDI_LastError = ftStatus;

                return false;
            }

            // The reset status is checked only after the 10 ms sleep, so the wait happens even
            // when the reset failed.
            ftStatus = ftdiDevice.ResetDevice();

            // Hard Wait for Reset to be effective
            Thread.Sleep(10);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "Open - FTDiChip-CD Interface - ResetDevice";
                FTDI_LastError = ftStatus;

                return false;
            }

            // Channel A is set up as a plain UART: 375000 baud, 8 data bits, 1 stop bit, no
            // parity, no flow control, and 500 ms read and write timeouts. Each setting is applied
            // in that order and checked before the next one.
            if (idx == 0)
            {
                ftStatus = ftdiDevice.SetBaudRate(375000);

                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Open - FTDiChip-CD Interface - SetBaudRate";
                    FTDI_LastError = ftStatus;

                    return false;
                }

                // Set FTDI data characteristics
                ftStatus = ftdiDevice.SetDataCharacteristics(
                    FT_DATA_BITS.FT_BITS_8, // 8 bits per byte
                    FT_STOP_BITS.FT_STOP_BITS_1, // 1 stop bit
                    FT_PARITY.FT_PARITY_NONE // no parity
                    );

                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Open - FTDiChip-CD Interface - SetDataCharacteristics";
                    FTDI_LastError = ftStatus;

                    return false;
                }

                // Set FTDI flow control - no flow control
                ftStatus = ftdiDevice.SetFlowControl(
                    FT_FLOW_CONTROL.FT_FLOW_NONE, // no flow control
                    0x00, // Xon character = 0x00
                    0x00 // Xoff character = 0x00
                    );

                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Open - FTDiChip-CD Interface - SetFlowControl";
                    FTDI_LastError = ftStatus;

                    return false;
                }

                // Set FTDI read and write timeouts
                ftStatus = ftdiDevice.SetTimeouts(
                    500, // read timeout
                    500 // write timeout
                );

                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Open - FTDiChip-CD Interface - SetTimeouts";
                    FTDI_LastError = ftStatus;

                    return false;
                }
            }
            else if (idx == COM_TYPE_B)
            {
                // Channel B gets only a 2 ms latency timer and 500 ms timeouts; its baud rate and
                // data format stay as the reset left them. An idx other than 0 and 1 never gets
                // here because the array access at the top throws.
                ftStatus = ftdiDevice.SetLatency(2);
                Thread.Sleep(10);

                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Open - FTDiChip-CD Interface - SetLatency";
                    FTDI_LastError = ftStatus;

                    return false;
                }

                ftStatus = ftdiDevice.SetTimeouts(500, 500);

                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Open - FTDiChip-CD Interface - SetTimeouts";
                    FTDI_LastError = ftStatus;

                    return false;
                }
            }

            // A failure after OpenBySerialNumber returns false but leaves the device open, so
            // IsInterfaceOpened then reports true for that slot.
            return true;
        }

        /// <summary>
        ///     Check in the drivers that are using the FTD interface that are present in the PC to retreive their version number.
        /// </summary>
        /// <param name="driverVersion">
        ///     Output string that will contain the driver version number (xx.yy.zz format if all goes well).
        /// </param>
        /// <returns>
        ///     0 if no problem occurred, the FTDI library number.
        /// </returns>
        public static FT_STATUS GetDriverVersion(out string driverVersion)
        {
            // Stays "No Driver" when the query fails; slot 0 must already have been created by
            // OpenInterface(0).
            driverVersion = "No Driver";

            FtdiDevice ftdiDevice = arrayDeviceOpen[COM_TYPE_A];
            FT_STATUS ftStatus;
            UInt32 driverVersionNumber = (UInt32)COM_TYPE_A;

            ftStatus = ftdiDevice.GetDriverVersion(ref driverVersionNumber);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "Failed to get driver version.";
                FTDI_LastError = ftStatus;
                return ftStatus;
            }

            driverVersion = string.Empty;
            // Bits 16–23, 8–15 and 0–7 become two hex digits each and the top byte is ignored:
            // 0x00020C18 gives "02.0C.18".
            driverVersion = ((driverVersionNumber >> 16) & 0xFF).ToString("X2");
            driverVersion = driverVersion + ".";
            driverVersion = driverVersion + ((driverVersionNumber >> 8) & 0xFF).ToString("X2");
            driverVersion = driverVersion + ".";
            driverVersion = driverVersion + ((driverVersionNumber) & 0xFF).ToString("X2");

            FTDI_LastError = FT_STATUS.FT_OK;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        ///     Get the FTDI library version of the FTDI library present in the computer.
        /// </summary>
        /// <param name="libraryVersion">
        ///     Output string that will contain the string version number (xx.yy.zz format if all goes well).
        /// </param>
        /// <returns>
        ///     Same as every other FTDI function, 0 if no problem occurrs, FTDI library number otherwise.
        /// </returns>
        public static FT_STATUS GetLibraryVersion(out string libraryVersion)
        {
            libraryVersion = "nolib";

            FtdiDevice ftdiDevice = arrayDeviceOpen[COM_TYPE_A];
            FT_STATUS ftStatus;
            UInt32 libraryVersionNumber = (UInt32)COM_TYPE_A;

            ftStatus = ftdiDevice.GetLibraryVersion(ref libraryVersionNumber);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "Failed to get library version.";
                FTDI_LastError = ftStatus;
                return ftStatus;
            }

            // Same layout as the driver version: 0x00030215 becomes "03.02.15". The digits are
            // hex, so a byte of 0x10 shows as "10", not "16".
            libraryVersion = string.Empty;
            libraryVersion = libraryVersion + ((libraryVersionNumber >> 16) & 0xFF).ToString("X2");
            libraryVersion = libraryVersion + ".";
            libraryVersion = libraryVersion + ((libraryVersionNumber >> 8) & 0xFF).ToString("X2");
            libraryVersion = libraryVersion + ".";
            libraryVersion = libraryVersion + ((libraryVersionNumber) & 0xFF).ToString("X2");

            FTDI_LastError = FT_STATUS.FT_OK;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        ///     Erase both the  input and output buffer of the FTDI object.
        /// </summary>
        /// <param name="idx">
        ///     Index to the FTDI to use to flush the buffer.
        /// </param>
        /// <returns>
        ///     0=success, != 0 indicates FTDI error number.
        /// </returns>
        public static FT_STATUS FlushFtdiBuffer(int idx)
        {
            FT_STATUS ftStatus;
            // Purges both directions so the next read starts at a new frame, then registers the
            // channel's ManualResetEvent for received characters. Channel B calls this before
            // every command, so purging and arming always happen together there.
            FtdiDevice ftdiDevice = arrayDeviceOpen[idx];

            // Purge transmit and receive buffers
            ftStatus = ftdiDevice.Purge((FT_PURGE)(FT_PURGE.FT_PURGE_RX | FT_PURGE.FT_PURGE_TX));
            if (ftStatus != FT_STATUS.FT_OK)
            {
                // (char)65 and (char)66 are "A" and "B", naming the channel in the message.
                FTDIError_Description = string.Format("FlushFtdiBuffer on interface  {0} failed. Unable to purge FTDI buffers.", (char)((idx == 0) ? 65 : 66));
                FTDI_LastError = ftStatus;
                return ftStatus;
            } // Handle error return

            // Signal the event when data is received
            ftStatus = ftdiDevice.SetWaitEvent(FT_EVENTS.FT_EVENT_RXCHAR,
                            FtdiDataReceived[idx]);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = string.Format("FlushFtdiBuffer on interface  {0} failed. Unable to reset FTDI \"Wait for event\" mechanism.", (char)((idx == 0) ? 65 : 66));
                FTDI_LastError = ftStatus;
                return ftStatus;
            } // Handle error return

            // The event is registered but not reset here, so callers reset it themselves before
            // writing.
            FTDI_LastError = ftStatus;
            return ftStatus; // Successful!
        }

        /// <summary>
        ///     Close a FTDI interface.
        /// </summary>
        /// <param name="idx">
        ///     Index to the device to close.
        /// </param>
        /// <returns>
        ///     0 if success, FTDI error number otherwise.
        /// </returns>
        public static FT_STATUS CloseInterface(int idx)
        {
            FT_STATUS ftStatus;
            FtdiDevice ftdiDevice = arrayDeviceOpen[idx];

            // A slot OpenInterface never created makes this line throw NullReferenceException. A
            // created but closed device returns FT_OK without touching FTDI_LastError.
            if (!ftdiDevice.IsOpen)
            {
                return FT_STATUS.FT_OK;
            }

            ftStatus = ftdiDevice.Close(); // Close FTDI device

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = $"CloseInterface on {(char)((idx == 0) ? 65 : 66)} failed. Unable to close the FTDI device.";
            }

            FTDI_LastError = ftStatus;
            return ftStatus;
        }

        // Set Baud rate
        public static FT_STATUS SetBaudrateA(UInt32 baudrate)
        {
            // Changes only channel A's rate, replacing the 375000 baud set by OpenInterface; no
            // other port setting is touched.
            FT_STATUS ftStatus = arrayDeviceOpen[COM_TYPE_A].SetBaudRate(baudrate);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetBaudrateA failed. Unable to set baudrate.";
            }

            FTDI_LastError = ftStatus;
            return ftStatus;
        }

        /// <summary>
        /// Switches channel B into MPSSE mode and checks that it answers: reset the bit mode,
        /// enable MPSSE, send the single byte 0x9F, wait 15 ms, then read whatever is queued. Only
        /// the exact two-byte reply 0xFA, 0x9F passes, its second byte being the byte that was
        /// sent. Any other length or content returns FT_OTHER_ERROR with the length or the bytes in
        /// the error text.
        /// </summary>
        public static FT_STATUS SetInterfaceMpsseMode()
        {
            // Reset peripheral
            FT_STATUS ftStatus = arrayDeviceOpen[COM_TYPE_B].SetBitMode((byte)0x00, FT_BIT_MODES.FT_BIT_MODE_RESET);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetInterfaceMpsseMode failed(1). Unable to reset peripheral.";
                FTDI_LastError = ftStatus;
                return ftStatus;
            } // Handle error return

            // Enable MPSSE
            ftStatus = arrayDeviceOpen[COM_TYPE_B].SetBitMode(0x00, FT_BIT_MODES.FT_BIT_MODE_MPSSE);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetInterfaceMpsseMode failed(2). Unable to reset MPSSE.";
                FTDI_LastError = ftStatus;
                return ftStatus;
            } // Handle error return

            int COM_INTERFACE_IDX = COM_TYPE_B;
            byte[] tx_buffer = new byte[1];
            tx_buffer[0] = 0x9F; // command to verify MPSSE mode
            ftStatus = SendRawSerialData(COM_INTERFACE_IDX, tx_buffer);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetInterfaceMpsseMode failed(3). Unable to read data.";
                FTDI_LastError = ftStatus;
                return ftStatus;
            } // Handle error return

            // ReadRawSerialData does not wait; it reads only what is queued at that instant, so
            // the reply must arrive within these 15 ms. If nothing is queued, the read returns
            // FT_OK with an empty array, and the length check below fails reporting length 0.
            Thread.Sleep(15);

            // Input received
            byte[] rx_buffer = new byte[0];
            ftStatus = ReadRawSerialData(COM_INTERFACE_IDX, out rx_buffer);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetInterfaceMpsseMode failed(4). Unable to read data.";
                FTDI_LastError = ftStatus;
                return ftStatus;
            } // Handle error return

            if (rx_buffer.Length != 2)
            {
                FTDIError_Description = "SetInterfaceMpsseMode failed(5). Invalid data received with length " + rx_buffer.Length.ToString() + ": data received are ignored.";
                FTDI_LastError = FT_STATUS.FT_OTHER_ERROR;
                return FT_STATUS.FT_OTHER_ERROR;
            }
            else if (rx_buffer[0] != 0xFA || rx_buffer[1] != 0x9F)
            {
                FTDIError_Description = "SetInterfaceMpsseMode failed(6). Invalid data received:" + BitConverter.ToString(rx_buffer) + ": data received are ignored.";
                FTDI_LastError = FT_STATUS.FT_OTHER_ERROR;
                return FT_STATUS.FT_OTHER_ERROR;
            }

            FTDI_LastError = FT_STATUS.FT_OK;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Writes one three-byte command on channel B: a fixed first byte, a second byte of 0x08
        /// when state is true and 0x00 otherwise, and a fixed third byte of 0x08. RetryCount
        /// receives the number of bytes actually written.
        /// </summary>
        public static FT_STATUS SetInterfaceBootPin(bool state)
        {
            int RetryCount = 0;
            byte[] tx_buffer = { 0x82, (state ? (byte)0x08 : (byte)0x00), 0x08 };

            FT_STATUS ftStatus = arrayDeviceOpen[COM_TYPE_B].Write(tx_buffer, tx_buffer.Length, ref RetryCount);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetInterfaceBootPin failed(1). Unable to write command on device.";
            }

            // After a write error the result is still not FT_OK: FT_OTHER_ERROR when fewer than
            // three bytes went out, otherwise the write status itself.
            if (RetryCount != tx_buffer.Length)
            {
                FTDIError_Description = "SetInterfaceBootPin failed(2). cannot write whole data stream.";
                FTDI_LastError = FT_STATUS.FT_OTHER_ERROR;
                return FT_STATUS.FT_OTHER_ERROR;
            }

            FTDI_LastError = ftStatus;
            return ftStatus;
        }

        /// <summary>
        /// Same three-byte write as SetInterfaceBootPin, but the second byte is fixed at 0x00 and
        /// the third byte is 0x50 when state is true and 0x00 otherwise; error handling is
        /// identical.
        /// </summary>
        public static FT_STATUS SetInterfaceResetPin(bool state)
        {
            int RetryCount = 0;
            byte[] tx_buffer = { 0x82, 0x00, (state ? (byte)0x50 : (byte)0x00) };

            FT_STATUS ftStatus = arrayDeviceOpen[COM_TYPE_B].Write(tx_buffer, tx_buffer.Length, ref RetryCount);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "SetInterfaceResetPin failed(1). Unable to write command on device.";
            }

            if (RetryCount != tx_buffer.Length)
            {
                FTDIError_Description = "SetInterfaceResetPin failed(2). cannot write whole data stream.";
                FTDI_LastError = FT_STATUS.FT_OTHER_ERROR;
                return FT_STATUS.FT_OTHER_ERROR;
            }

            FTDI_LastError = ftStatus;
            return ftStatus;
        }

        /// <summary>
        /// Puts the given channel back into the reset bit mode, which undoes SetInterfaceMpsseMode
        /// when called with COM_TYPE_B.
        /// </summary>
        public static FT_STATUS ResetInterfaceMpsseMode(int deviceIdx)
        {
            FT_STATUS ftStatus = arrayDeviceOpen[deviceIdx].SetBitMode((byte)0x00, FT_BIT_MODES.FT_BIT_MODE_RESET);
            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "ResetInterfaceMpsseMode failed(1). Unable to reset peripheral.";
            }
            FTDI_LastError = ftStatus;
            return ftStatus;
        }

        /// <summary>
        ///     Send some raw data to the appropriate FTDI interface.
        /// </summary>
        /// <param name="deviceIdx">
        ///     Index to the device to use.
        /// </param>
        /// <param name="ftdiBuffer">
        ///     data to be sent to the interface
        /// </param>
        /// <returns>
        ///     FTDI status (0 if no error occurs)
        /// </returns>
        public static FT_STATUS SendRawSerialData(int deviceIdx, byte[] ftdiBuffer)
        {
            FT_STATUS ftStatus;
            int bytes_sent = 0;

            // bytes_sent receives how much the driver accepted; a partial write is returned as
            // FT_OTHER_ERROR rather than retried.
            ftStatus = arrayDeviceOpen[deviceIdx].Write(ftdiBuffer, ftdiBuffer.Length, ref bytes_sent);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = $"SendRawSerialData failed(1). Unable to write command on device. ftStatus {ftStatus}";
                FTDI_LastError = ftStatus;

                return ftStatus;
            } // Handle error return

            if (bytes_sent != ftdiBuffer.Length)
            {
                FTDIError_Description = "SendRawSerialData failed(2). cannot write whole data stream.";
                FTDI_LastError = FT_STATUS.FT_OTHER_ERROR;

                return FT_STATUS.FT_OTHER_ERROR;
            }

            FTDI_LastError = FT_STATUS.FT_OK;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Non-blocking read of everything queued on the channel at the moment of the call.
        /// </summary>
        public static FT_STATUS ReadRawSerialData(int deviceIdx, out byte[] ftdiBuffer)
        {
            ftdiBuffer = new byte[0];

            FT_STATUS ftStatus;
            int bytes_to_read = 0;
            int bytes_read = 0;

            // Check how many bytes are available
            ftStatus = arrayDeviceOpen[deviceIdx].GetQueueStatus(ref bytes_to_read);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = $"ReadRawSerialData failed(1). Unable to read how many data are available in the reception queue. ftStatus {ftStatus}";
                FTDI_LastError = ftStatus;

                return ftStatus;
            } // Handle error return

            // An empty queue returns the GetQueueStatus result, which is FT_OK here, with a
            // zero-length array and only a description set. Callers must therefore check the array
            // length as well as the status.
            if (bytes_to_read == 0)
            {
                FTDIError_Description = "ReadRawSerialData failed(2). No data present in the FTDI interface reception queue.";
                FTDI_LastError = ftStatus;

                return FTDI_LastError;
            }

            // The buffer is sized from the count taken just before, so bytes that arrive after
            // that stay queued for the next read.
            ftdiBuffer = new byte[bytes_to_read];
            // Read data
            ftStatus = arrayDeviceOpen[deviceIdx].Read(ftdiBuffer, bytes_to_read, ref bytes_read);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = $"ReadRawSerialData failed(2). Unable to read data in the reception queue. ftStatus {ftStatus}";
                FTDI_LastError = ftStatus;

                return ftStatus;
            } // Handle error return
            else if (bytes_read != bytes_to_read)
            {
                FTDIError_Description = "ReadRawSerialData failed(3). Didn't read the same amount of bytes than the amount of bytes to be read.";
                FTDI_LastError = FT_STATUS.FT_OTHER_ERROR;

                return FT_STATUS.FT_OTHER_ERROR;
            }


            FTDI_LastError = FT_STATUS.FT_OK;

            return ftStatus;// Successful!
        }

        /// <summary>
        /// Returns the J2534_Status as uint, 0 on success. deviceIdx 0 uses the one-byte-command
        /// framing of channel A, which takes its own lock inside HardwareUci_SendWaitResponse. Any
        /// other value goes to channel B under the lock here, and in RegisterMultiples mode that
        /// only queues the command. timeout is in milliseconds, and 0 means send without waiting
        /// for a reply on either channel.
        /// </summary>
        public static uint SendAndWaitResponse(int deviceIdx, CommandResponseByte FctAndSubFct, byte[] SubFctPayload, out byte[] ResponsePayload, uint timeout = 5000)
        {
            if (deviceIdx == 0)
            {
                return (uint)HardwareUci_SendWaitResponse(FctAndSubFct,
                                                    SubFctPayload,
                                                    out ResponsePayload,
                                                    timeout);
            }
            else
            {
                lock (is_interface_used)
                {
                    return (uint)ItoHardwareUci_SendWaitResponse(FctAndSubFct,
                                                    SubFctPayload,
                                                    out ResponsePayload,
                                                    timeout);
                }
            }
        }

        /// <summary>
        ///     Parses a status report in the old message format to fit the J2534 error reporting mechanism.
        /// </summary>
        /// <param name="RepData">
        ///     The response data: byte 1 is the command, bytes 2 and 3 are the status.
        /// </param>
        [Obsolete("Replaced by parseUCIStatus, kept for compatibility with cboot msg in old format", false)]
        private static void ParseUCIStatus_Old(byte[] RepData)
        {
            // Bytes 2 and 3 form a big-endian status, so reply E0 21 00 07 gives uci_LastError
            // 0x0007. uci_LastError is assigned first because the J2534Error_Description setter
            // appends it. The text names the command that was sent, and only afterwards is the
            // field replaced with byte 1 of the reply (0x21 in the example).
            uci_LastError = (ErrorType.J2534_Status)(((uint)RepData[2] << 8) | RepData[3]);

            if (Enum.IsDefined(typeof(ErrorType.J2534_Status), uci_LastError))
            {
                J2534Error_Description = uci_LastError.ToString() + " in cmd " + HardwareUCI_LastCommandResponseByte.ToString();
            }
            else
            {
                J2534Error_Description = "Unknown Status 0x" + uci_LastError.ToString("X") + " in cmd " + HardwareUCI_LastCommandResponseByte.ToString();
            }

            HardwareUCI_LastCommandResponseByte = (CommandResponseByte)RepData[1];
        }

        /// <summary>
        /// Builds a channel A frame: a 16-bit big-endian length equal to the payload length plus
        /// one, the low byte of the command, the payload, and a 16-bit CRC over all preceding
        /// bytes. For FIRMWARE_GETVERSION (0xF0) with payload {0x01}, the frame is 00 02 F0 01
        /// followed by the CRC. The high byte of FctAndSubFct is dropped, so a two-byte code such
        /// as UNIT_INFO_PING (0x0205) goes out as 0x05.
        /// </summary>
        private static ErrorType.J2534_Status HardwareUci_SendWaitResponse(CommandResponseByte FctAndSubFct, byte[] SubFctPayload, out byte[] ResponsePayload, uint timeout = 5000)
        {
            ResponsePayload = null;
            int UartPacketLength = SubFctPayload.Length + 1;

            if (!IsInterfaceOpened(COM_TYPE_A))
            {
                J2534Error_Description = "Please open the Hardware UCI interface before trying to send a message.";
                uci_LastError = ErrorType.J2534_Status.INTERFACE_NOT_OPENED;

                return ErrorType.J2534_Status.INTERFACE_NOT_OPENED;
            }

            //Clear global variables
            FTDIError_Description = "";
            // Clears both error texts and uci_LastError so a successful exchange does not report
            // an older error; each setter still stores its prefix.
            J2534Error_Description = "";
            uci_LastError = 0;

            //form the command for ExecuteProtocolCmd
            List<byte> sendbuffer = new List<byte>();
            //Length
            sendbuffer.Add((byte)(UartPacketLength >> 8));
            sendbuffer.Add((byte)(UartPacketLength));

            //Command
            sendbuffer.Add((byte)FctAndSubFct);
            // Recorded before sending so timeout and error texts can name this command;
            // ParseUCIStatus_Old overwrites it when the device replies with COMMAND_ERROR.
            HardwareUCI_LastCommandResponseByte = FctAndSubFct;   //save for later use

            //Send Payload
            sendbuffer.AddRange(SubFctPayload);

            //Get CRC
            ushort CheckSum_Calculated = new WordTable().GetCrcArray(sendbuffer.ToArray(), sendbuffer.Count, 0x02);
            // The CRC uses the same third argument, 0x02, that HardwareUci_ReceiveRawMessage uses
            // to check replies, and it is appended big-endian.
            sendbuffer.Add((byte)(CheckSum_Calculated >> 8));    //Append the 2 byte CRC at the end
            sendbuffer.Add((byte)(CheckSum_Calculated));

            // Ensure only one transmission at a time
            lock (is_interface_used)
            {
                // Cleared before the write so a signal left over from earlier traffic cannot end
                // the wait before this command's reply arrives.
                FtdiDataReceived[0].Reset();

                //write data on port
                FTDI_LastError = arrayDeviceOpen[COM_TYPE_A].Write(sendbuffer.ToArray(), sendbuffer.Count, ref UartPacketLength);
                // Once the header is built, UartPacketLength is free, and Write stores in it the
                // number of bytes written.
                if (FTDI_LastError != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = "Unable to send write data on A";
                    return ErrorType.J2534_Status.COMMAND_FAILED;
                }

                // Receiving inside the lock stops another channel A command from writing before
                // this reply has been read.
                return HardwareUci_ReceivePayload(out ResponsePayload, (int)timeout);
            }
        }

        /// <summary>
        ///     Waits for the response of a Hardware UCI query on the Hardware UCI port and checks it.
        /// </summary>
        private static ErrorType.J2534_Status HardwareUci_ReceivePayload(out byte[] thisResponseData, int TimeoutValue)
        {
            // A TimeoutValue of 0 means no reply is awaited: the empty array is returned with
            // STATUS_NOERROR.
            thisResponseData = new byte[0];

            if (TimeoutValue == 0)
            {
                return ErrorType.J2534_Status.STATUS_NOERROR;
            }

            ErrorType.J2534_Status ret = ErrorType.J2534_Status.SUSPECTED_BREAK;
            // Each WaitOne may last the full timeout, and a wake-up that GetEventStatus does not
            // confirm as FT_EVENT_RXCHAR resets the event and waits again, so the total wait can
            // exceed TimeoutValue. If no wake-up comes, the loop ends with ret still
            // SUSPECTED_BREAK.
            while (FtdiDataReceived[0].WaitOne(TimeoutValue) == true) // Wait for data response event to occur
            {
                FT_EVENTS ftEventWaiting = 0;
                arrayDeviceOpen[COM_TYPE_A].GetEventStatus(ref ftEventWaiting);

                // Check if there is really data in the receive buffer
                if (ftEventWaiting != FT_EVENTS.FT_EVENT_RXCHAR)
                {
                    // False positive on rx event -> Reset event
                    FtdiDataReceived[0].Reset();
                }
                else
                {
                    // The frame reader starts its own stopwatch with the same TimeoutValue. A
                    // failed frame returns at once with its status, and a good one leaves the
                    // loop.
                    ret = HardwareUci_ReceiveRawMessage(out thisResponseData, TimeoutValue);
                    if (ret == ErrorType.J2534_Status.STATUS_NOERROR)
                    {
                        break;
                    }

                    uci_LastError = ret;
                    return ret;
                }
            }

            if (ret == ErrorType.J2534_Status.STATUS_NOERROR)
            {
                // A frame whose length field is zero passes the CRC but carries no command byte,
                // so it is turned into DATA_CORRUPTED.
                if (thisResponseData.Length == 0)
                {
                    uci_LastError = ErrorType.J2534_Status.DATA_CORRUPTED;
                    J2534Error_Description = "Empty response received from the device.";
                    return uci_LastError;
                }

                // A first byte of COMMAND_ERROR (0xE0) marks a device-side failure. The status
                // inside it is decoded into uci_LastError and the description, while the method
                // itself returns GENERAL_ERROR.
                if (thisResponseData[0] == (byte)CommandResponseByte.COMMAND_ERROR)
                {
                    ParseUCIStatus_Old(thisResponseData);
                    return ErrorType.J2534_Status.GENERAL_ERROR;
                }
            }

            // Reached on success and also when the wait timed out; in the timeout case ret is
            // SUSPECTED_BREAK while uci_LastError is set to STATUS_NOERROR.
            uci_LastError = ErrorType.J2534_Status.STATUS_NOERROR;
            return ret;
        }

        /// <summary>
        /// Assembles one channel A frame from the driver queue, checks its CRC, and returns the
        /// bytes between the length header and the CRC.
        /// </summary>
        private static ErrorType.J2534_Status HardwareUci_ReceiveRawMessage(out byte[] thisResponseData, int TimeoutValue)
        {
            thisResponseData = null;
            FtdiDevice ftdiDevice = arrayDeviceOpen[COM_TYPE_A];
            FT_STATUS ftStatus;
            Stopwatch msg_rx_chrono = new Stopwatch();

            msg_rx_chrono.Restart(); //Used to know if the message is lost or not

            int bytesExpected;
            List<byte> packetReceived = new List<byte>();

            // 16-bit length header, also the size of the trailing CRC
            const int HEADER_LEN = 2;
            // Nothing is read until at least two bytes are queued, which is the most that can be
            // asked for before the length is known.
            bytesExpected = HEADER_LEN;

            // Polls the queue with no pause between calls until the frame is complete, an error
            // occurs, or the stopwatch passes TimeoutValue milliseconds.
            do
            {
                // Any data available?
                int bytes_to_read = 0; // Data bytes to read from driver
                int bytes_read = 0; // Actual bytes read from driver

                ftStatus = ftdiDevice.GetQueueStatus(ref bytes_to_read); // Check for data bytes in FIFO queue
                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = string.Format("ReceiveMessage failed. GetQueueStatus returned {0}", ftStatus);
                    uci_LastError = ErrorType.J2534_Status.GENERAL_ERROR;

                    return uci_LastError;
                } // Handle error return

                // Check if the message reception timed out
                if (msg_rx_chrono.ElapsedMilliseconds > TimeoutValue)
                {
                    J2534Error_Description = "UCI_TIMEOUT has elapsed when parsing incoming message";
                    uci_LastError = ErrorType.J2534_Status.SUSPECTED_BREAK;

                    return uci_LastError;
                } // Handle timeout

                // More than 4096 queued bytes aborts as ILLEGAL_DATA_PACKET without reading them,
                // so they stay in the driver queue.
                if (bytes_to_read > 4096)
                {
                    FTDIError_Description = string.Format("ReceiveMessage has suspicious size of {0}. Aborting!", bytes_to_read);
                    uci_LastError = ErrorType.J2534_Status.ILLEGAL_DATA_PACKET;

                    return uci_LastError; // Handle error
                }
                else if (bytes_to_read >= bytesExpected)
                {
                    // Get the data from receive buffer
                    byte[] rx_buffer = new byte[bytes_to_read];
                    // Reads everything queued, which can run past the end of this frame. Extra
                    // bytes make bytesExpected negative and end the loop, and because the CRC is
                    // then taken from the last two bytes held, trailing bytes make the integrity
                    // check fail.
                    ftStatus = ftdiDevice.Read(rx_buffer, bytes_to_read, ref bytes_read); // Read data bytes

                    if (ftStatus != FT_STATUS.FT_OK)
                    {
                        FTDIError_Description = string.Format("ReceiveMessage failed. Read returned {0}", ftStatus);
                        uci_LastError = ErrorType.J2534_Status.ILLEGAL_DATA_PACKET;

                        return uci_LastError;
                    } // Handle error return
                    else if (bytes_read != bytes_to_read)
                    {
                        J2534Error_Description = "ReceiveMessage has read too few data size. Aborting!";
                        uci_LastError = ErrorType.J2534_Status.DATA_CORRUPTED;

                        return uci_LastError;
                    }

                    // Put all data received in packetReceived
                    packetReceived.AddRange(rx_buffer);


                    // Get response length if possible.
                    if (packetReceived.Count > HEADER_LEN)
                    {
                        // The length L counts the bytes between header and CRC, so the whole frame
                        // is L + 4 bytes. With header 00 05 and 6 bytes held, bytesExpected is 5 +
                        // 2 + 2 - 6 = 3, and the loop waits until at least 3 more are queued. With
                        // exactly two bytes held, the length is not decoded yet and bytesExpected
                        // stays 2.
                        bytesExpected = ((packetReceived[0] << 8) + packetReceived[1]) + HEADER_LEN + HEADER_LEN - packetReceived.Count;
                    }
                }
            }
            while (bytesExpected > 0);

            msg_rx_chrono.Stop();
            msg_rx_chrono = null;

            // Retreive received CRC
            ushort checksum_received = (UInt16)((packetReceived[packetReceived.Count - HEADER_LEN] << 8) + packetReceived[packetReceived.Count - 1]);
            // The received CRC is the last two bytes, big-endian, and is checked against a CRC
            // over every byte before it, header included.
            ushort checksum_calculated = new WordTable().GetCrcArray(packetReceived.ToArray(), (ushort)(packetReceived.Count - HEADER_LEN), 0x02);

            if (checksum_calculated != checksum_received)
            {
                J2534Error_Description = "(A) Integrity check failed, response is ignored";
                uci_LastError = ErrorType.J2534_Status.STATUS_EC_ERR_CHK_32;

                return uci_LastError;
            }

            // Drops the header and the CRC: for a 9-byte frame the result is bytes 2 to 6,
            // starting with the response command byte.
            thisResponseData = packetReceived.Skip(HEADER_LEN).Take(packetReceived.Count - HEADER_LEN - HEADER_LEN).ToArray();

            uci_LastError = ErrorType.J2534_Status.STATUS_NOERROR;

            return uci_LastError; // Successful!
        }

        /// <summary>
        /// Channel B entry used by SendAndWaitResponse and ExecuteMultiCommands. It resets error
        /// state, records the command, refuses payloads over 254 bytes, and splits the 16-bit code
        /// into Function (high byte) and SubFunction (low byte). It then either queues the command
        /// in RegisterMultiples mode or sends it and copies DataLen bytes of the reply. The final
        /// status comes from ItoHardwareUci_ProcessStatus, which may first fetch a warning.
        /// </summary>
        private static ErrorType.J2534_Status ItoHardwareUci_SendWaitResponse(CommandResponseByte FctAndSubFct, byte[] SubFctPayload, out byte[] ResponsePayload, uint timeout = 5000)
        {
            ResponsePayload = null;
            UCICommand_t ThisToSend = new UCICommand_t();

            if (!IsInterfaceOpened(COM_TYPE_B))
            {
                J2534Error_Description = "Please open the Hardware UCI interface before trying to send a message.";
                uci_LastError = ErrorType.J2534_Status.INTERFACE_NOT_OPENED;

                return ErrorType.J2534_Status.INTERFACE_NOT_OPENED;
            }

            UCIResponse_t thisResponseData;

            ushort thisStatus = (ushort)FctAndSubFct;

            //Clear global variables
            FTDI_LastError = FT_STATUS.FT_OK;
            FTDIError_Description = "";
            uci_LastError = 0;
            J2534Error_Description = "";
            // Prefixes every J2534 description set during this command until
            // ItoHardwareUci_ProcessStatus changes it.
            J2534_Context = "B";
            HardwareUCI_LastCommandResponseByte = FctAndSubFct;
            // 254 bytes is the largest payload accepted. ExecuteMultiCommands stays within it
            // because the queue limit keeps its request at 250 bytes or fewer.
            if (SubFctPayload.Length > 254)
            {
                J2534Error_Description = "The data payload command specified is too long";
                uci_LastError = ErrorType.J2534_Status.CMD_PAYLOAD_TOO_LONG;

                return uci_LastError;
            }
            // ACAN_TRANSMIT (0x1000) becomes Function 0x10 and SubFunction 0x00, while a
            // single-byte code such as SPI_INIT (0x50) becomes Function 0x00 and SubFunction 0x50.
            ThisToSend.Function = (byte)(thisStatus >> 8);
            ThisToSend.SubFunction = (byte)(thisStatus & 0xFF);
            ThisToSend.Data = SubFctPayload;

            // In RegisterMultiples mode nothing is sent: the command is appended to
            // MultipleCommandStack and an empty payload is returned, with status 0 unless the
            // queue is full.
            if (HardwareUci_CommandMode == UCICommandMode.RegisterMultiples)
            {
                ResponsePayload = new byte[0];
                return ItoHardwareUci_SendAsPartOfMultiple(ThisToSend);
            }


            //If the command is not a multicommand, we process it
            ErrorType.J2534_Status ret = ItoHardwareUci_SendCommandWaitResponse(ThisToSend, out thisResponseData, timeout);
            // A transport, frame or echo error returns here with ResponsePayload still null.
            if (ret != 0)
            {
                return ret;
            }

            // DataLen is 0 when the timeout was 0, so nothing is copied, and Status 0 then makes
            // ItoHardwareUci_ProcessStatus return 0.
            ResponsePayload = new byte[thisResponseData.DataLen];

            Array.Copy(thisResponseData.Data, 0x00, ResponsePayload, 0x00, ResponsePayload.Length);

            return (ErrorType.J2534_Status)ItoHardwareUci_ProcessStatus(thisResponseData);
        }

        /// <summary>
        /// Builds and sends one channel B frame and returns the parsed reply without interpreting
        /// its status. The frame is a 16-bit length that counts the whole frame, then Function,
        /// SubFunction, Data and a CRC over all preceding bytes: 4 + n + 2 bytes, so two data bytes
        /// give length 0x0008. The reply must echo the same Function and SubFunction, or the result
        /// is DATA_CORRUPTED.
        /// </summary>
        private static ErrorType.J2534_Status ItoHardwareUci_SendCommandWaitResponse(UCICommand_t toSend, out UCIResponse_t thisResponseData, uint TimeoutValue)
        {
            FtdiDevice ftdiDevice = arrayDeviceOpen[COM_TYPE_B];
            FT_STATUS ftStatus;
            thisResponseData = new UCIResponse_t();

            //form the command in Send_Buffer
            uint UartPacketLength = (uint)(4 + toSend.Data.Length + 2);
            // With useCHRONO set, the announced length is 16 more than the bytes actually placed
            // in the buffer.
            if (useCHRONO)
            {
                UartPacketLength = UartPacketLength + 16;
            }

            //form the command for ExecuteProtocolCmd
            List<byte> sendbuffer = new List<byte>();
            //Length
            sendbuffer.Add((byte)(UartPacketLength >> 8));  //calculate the data length
            sendbuffer.Add((byte)(UartPacketLength));

            //Command and Sub-command
            sendbuffer.Add(toSend.Function);
            sendbuffer.Add(toSend.SubFunction);

            //Send Payload
            sendbuffer.AddRange(toSend.Data);

            //Get CRC
            ushort CheckSum_Calculated = new WordTable().GetCrcArray(sendbuffer.ToArray(), sendbuffer.Count, 0x00);
            // The CRC call uses third argument 0x00, unlike channel A's 0x02, and
            // ItoHardwareUci_ReceiveRawMessagePayload checks replies with the same 0x00.
            if (SwapHardwareCrcSum)
            {
                CheckSum_Calculated = (ushort)(CheckSum_Calculated + 1);
            }
            sendbuffer.Add((byte)(CheckSum_Calculated >> 8));    //Append the 2 byte CRC at the end
            sendbuffer.Add((byte)(CheckSum_Calculated));


            // Purging and re-arming first discards leftovers of an earlier exchange, such as a
            // late reply, so the bytes read next belong to this command. The event is then reset
            // so only new data wakes the receive wait.
            FlushFtdiBuffer(COM_TYPE_B);
            FtdiDataReceived[COM_TYPE_B].Reset();
            int thisRc = 0;
            ftStatus = ftdiDevice.Write(sendbuffer.ToArray(), sendbuffer.Count, ref thisRc);

            if (ftStatus != FT_STATUS.FT_OK)
            {
                FTDIError_Description = "ExecuteUCICommand failed";
                return ErrorType.J2534_Status.COMMAND_FAILED;
            } // Handle error return
            // thisRc receives the number of bytes written, and a short write is reported as
            // COMMAND_FAILED with both counts.
            if (thisRc != sendbuffer.Count)
            {
                J2534Error_Description = string.Format("ExecuteUCICommand failed: Send buffer has too few size ({0} vs {1} wanted)", thisRc, sendbuffer.Count);
                uci_LastError = ErrorType.J2534_Status.COMMAND_FAILED;
                return uci_LastError;
            }

            ErrorType.J2534_Status ret = ItoHardwareUci_ReceiveRawMessage(out byte[] lastReceivedPayload, (int)TimeoutValue);
            if (ret != 0)
            {
                return ret;
            }
            // With TimeoutValue 0 the receive returned at once with no data. The reply therefore
            // keeps empty Data and the default Function, SubFunction and Status of 0, and the echo
            // check below is skipped.
            if (TimeoutValue == 0)
            {
                thisResponseData.Data = new byte[0]; // timeout 0: sent without waiting for the answer (008 CustomOverCAN)
                return ret;
            }

            //Extract UCI response
            ret = ItoHardwareUci_ExtractUciResponseFromRawMessage(lastReceivedPayload, out thisResponseData);
            if (ret != 0)
            {
                return ret;
            }

            // Check if anything went wrong in the processing of the UCI command (AKA, the UCI command didn't give us what we wanted)
            if (thisResponseData.Function != toSend.Function)
            {
                // Both values appear in the error text as two hex digits, expected first and
                // replied second; the subfunction branch below uses the same format.
                J2534Error_Description = string.Concat("Wrong UCI function in Hardware response: 0x",
                    toSend.Function.ToString("X2"),
                    " was expected, 0x",
                    thisResponseData.Function.ToString("X2"),
                    " was replied");

                uci_LastError = ErrorType.J2534_Status.DATA_CORRUPTED;

                return ErrorType.J2534_Status.DATA_CORRUPTED;
            }
            else if (thisResponseData.SubFunction != toSend.SubFunction)
            {
                J2534Error_Description = string.Concat("Wrong UCI subfunction in Hardware response: 0x",
                    toSend.SubFunction.ToString("X2"),
                    " was expected, 0x",
                    thisResponseData.SubFunction.ToString("X2"),
                    " was replied");

                uci_LastError = ErrorType.J2534_Status.DATA_CORRUPTED;

                return ErrorType.J2534_Status.DATA_CORRUPTED;
            }


            uci_LastError = ErrorType.J2534_Status.STATUS_NOERROR;
            return uci_LastError;
        }

        /// <summary>
        /// Waits for the channel B event the same way as the channel A version, but hands the first
        /// confirmed wake-up to ItoHardwareUci_ReceiveRawMessagePayload and leaves the loop
        /// whatever that returns.
        /// </summary>
        private static ErrorType.J2534_Status ItoHardwareUci_ReceiveRawMessage(out byte[] thisResponseData, int TimeoutValue)
        {
            thisResponseData = new byte[0];

            if (TimeoutValue == 0)
            {
                return ErrorType.J2534_Status.STATUS_NOERROR;
            }

            ErrorType.J2534_Status ret = ErrorType.J2534_Status.SUSPECTED_BREAK;
            while (FtdiDataReceived[COM_TYPE_B].WaitOne(TimeoutValue) == true)
            {
                FT_EVENTS ftEventWaiting = 0;
                arrayDeviceOpen[COM_TYPE_B].GetEventStatus(ref ftEventWaiting);

                // Check if there is really data in the receive buffer
                if (ftEventWaiting != FT_EVENTS.FT_EVENT_RXCHAR)
                {
                    // False positive on rx event -> Reset event
                    FtdiDataReceived[COM_TYPE_B].Reset();
                }
                else
                {
                    ret = ItoHardwareUci_ReceiveRawMessagePayload(out thisResponseData, TimeoutValue);
                    break;
                }
            }

            // Timeout elapsed without any response
            if (ret == ErrorType.J2534_Status.SUSPECTED_BREAK)
            {
                // SUSPECTED_BREAK covers both a wait that never woke and a frame that timed out
                // part-way. Either way the channel is purged so partial bytes do not lead the next
                // reply, and the description naming the unanswered command replaces any text set
                // by the frame reader.
                FlushFtdiBuffer(COM_TYPE_B);
                var last_rx_resp = HardwareUCI_LastCommandResponseByte;
                J2534Error_Description = last_rx_resp.ToString() + " was not received in due time.";
                uci_LastError = ret;
            }

            return ret;
        }

        private static ErrorType.J2534_Status ItoHardwareUci_ReceiveRawMessagePayload(out byte[] thisResponseData, int TimeoutValue)
        {
            thisResponseData = null;
            FtdiDevice ftdiDevice = arrayDeviceOpen[COM_TYPE_B];
            FT_STATUS ftStatus;
            Stopwatch msg_rx_chrono = new Stopwatch();

            msg_rx_chrono.Restart(); //Used to know if the message is lost or not

            int bytesExpected;
            List<byte> packetReceived = new List<byte>();

            // 16-bit length header, also the size of the trailing CRC
            const int HEADER_LEN = 2;
            // Same polling rules, 4096-byte ceiling and two-byte first step as the channel A
            // reader; only the meaning of the length field differs.
            bytesExpected = HEADER_LEN;

            do
            {
                // Any data available?
                int bytes_to_read = 0; // Data bytes to read from driver
                int bytes_read = 0; // Actual bytes read from driver

                ftStatus = ftdiDevice.GetQueueStatus(ref bytes_to_read); // Check for data bytes in FIFO queue
                if (ftStatus != FT_STATUS.FT_OK)
                {
                    FTDIError_Description = string.Format("ItoHardwareUci_ReceiveMessage failed(1). GetQueueStatus returned FT_STATUS={0}", ftStatus);
                    uci_LastError = ErrorType.J2534_Status.GENERAL_ERROR;

                    return uci_LastError;
                } // Handle error return

                // Check if the message reception timed out
                if (msg_rx_chrono.ElapsedMilliseconds > TimeoutValue)
                {
                    J2534Error_Description = "UCI_TIMEOUT has elapsed when parsing incoming message";
                    uci_LastError = ErrorType.J2534_Status.SUSPECTED_BREAK;

                    return uci_LastError;
                } // Handle timeout


                if (bytes_to_read > 4096)
                {
                    FTDIError_Description = string.Format("ItoHardwareUci_ReceiveMessage has suspicious size of {0}. Aborting!", bytes_to_read);
                    uci_LastError = ErrorType.J2534_Status.ILLEGAL_DATA_PACKET;

                    return uci_LastError; // Handle error
                }
                else if (bytes_to_read >= bytesExpected)
                {
                    // Get the data from receive buffer
                    byte[] rx_buffer = new byte[bytes_to_read];
                    ftStatus = ftdiDevice.Read(rx_buffer, bytes_to_read, ref bytes_read); // Read data bytes

                    if (ftStatus != FT_STATUS.FT_OK)
                    {
                        FTDIError_Description = string.Format("ItoHardwareUci_ReceiveMessage failed(2). Read returned {0}", ftStatus);
                        uci_LastError = ErrorType.J2534_Status.ILLEGAL_DATA_PACKET;

                        return uci_LastError;
                    } // Handle error return
                    else if (bytes_read != bytes_to_read)
                    {
                        J2534Error_Description = "ItoHardwareUci_ReceiveMessage has read too few data size. Aborting!";
                        uci_LastError = ErrorType.J2534_Status.DATA_CORRUPTED;

                        return uci_LastError;
                    }

                    // Put all data received in packetReceived
                    packetReceived.AddRange(rx_buffer);

                    // Get response length if possible.
                    if (packetReceived.Count > HEADER_LEN)
                    {
                        // Here the 16-bit length L counts the whole frame, header and CRC
                        // included, so bytesExpected is L minus the bytes held. For header 00 0C
                        // with 5 bytes held, 12 - 5 = 7 bytes are still awaited.
                        bytesExpected = ((packetReceived[0] << 8) + packetReceived[1] - packetReceived.Count);
                    }
                }
            }
            while (bytesExpected > 0);

            msg_rx_chrono.Stop();
            msg_rx_chrono = null;

            // Retreive received CRC
            int checksum_received = (UInt16)(packetReceived[packetReceived.Count - HEADER_LEN] << 8) + packetReceived[packetReceived.Count - 1];
            // The last two bytes, big-endian, must equal the CRC over all bytes before them.
            ushort checksum_calculated = new WordTable().GetCrcArray(packetReceived.ToArray(), (ushort)(packetReceived.Count - HEADER_LEN), 0x00);

            if (checksum_calculated != checksum_received)
            {
                J2534Error_Description = "(B) Integrity check failed, response is ignored";
                uci_LastError = ErrorType.J2534_Status.STATUS_EC_ERR_CHK_32;

                return uci_LastError;
            }

            // Unlike channel A, the whole frame, length and CRC included, is returned, and
            // ItoHardwareUci_ExtractUciResponseFromRawMessage parses it from offset 0.
            thisResponseData = packetReceived.ToArray();
            uci_LastError = ErrorType.J2534_Status.STATUS_NOERROR;

            return uci_LastError; // Successful!
        }

        /// <summary>
        /// Decodes the big-endian length and Status, then reads Function and SubFunction at offsets
        /// 4 and 5. Data starts at offset 8 and runs for length - 10 bytes, leaving 2 for the CRC,
        /// so offsets 6 and 7 are skipped. For a 12-byte frame DataLen is 2, copied from offsets 8
        /// and 9. A short or malformed frame that makes an index, allocation or copy throw is
        /// caught and returned as DATA_CORRUPTED with the exception message.
        /// </summary>
        private static ErrorType.J2534_Status ItoHardwareUci_ExtractUciResponseFromRawMessage(byte[] lastReceivedPayload, out UCIResponse_t thisResponseData)
        {
            thisResponseData = new UCIResponse_t();

            uint buffIdx = 0;
            try
            {
                uint packetLength = lastReceivedPayload[buffIdx++];
                packetLength = packetLength << 8;
                packetLength = packetLength | lastReceivedPayload[buffIdx++];

                thisResponseData.Status = lastReceivedPayload[buffIdx++];
                thisResponseData.Status = (ushort)(thisResponseData.Status << 8);
                thisResponseData.Status = (ushort)(thisResponseData.Status | lastReceivedPayload[buffIdx++]);

                thisResponseData.Function = lastReceivedPayload[buffIdx++];
                thisResponseData.SubFunction = lastReceivedPayload[buffIdx++];

                thisResponseData.DataLen = packetLength - 10;
                thisResponseData.Data = new byte[thisResponseData.DataLen];

                Array.Copy(lastReceivedPayload, 8, thisResponseData.Data, 0, thisResponseData.DataLen);
            }
            catch (Exception ex)
            {
                J2534Error_Description = "Error while extracting UCI Response: " + ex.Message;
                uci_LastError = ErrorType.J2534_Status.DATA_CORRUPTED;
                return uci_LastError;
            }
            uci_LastError = ErrorType.J2534_Status.STATUS_NOERROR;
            return uci_LastError;
        }

        /// <summary>
        /// Interprets a channel B Status word. Bit 0x8000 triggers a warning read and, if a worker
        /// is set, a ReportProgress carrying the warning text; bit 0x4000 changes the error context
        /// and purges channel B. Only the low byte is the result: 0 is success, and anything else
        /// sets the description and is returned. For example, Status 0xC007 reads a warning, purges
        /// and returns 7. Bits 8 to 13 are not examined.
        /// </summary>
        private static uint ItoHardwareUci_ProcessStatus(UCIResponse_t thisResponseData)
        {
            J2534_Context = "Processing the following command : ";

            if ((thisResponseData.Status & 0x8000) == 0x8000)
            {
                // If the warning query fails, the description keeps its earlier text, and that
                // text is what gets reported to the worker.
                ItoHardwareUci_ReadLastWarning();

                //Tell the user that there is a new warning !
                if (PendingTasksWorker != null)
                {
                    PendingTasksWorker.ReportProgress(ProgressPercentage, Hardware_UCI_Warning_Description);
                }
            }

            if ((thisResponseData.Status & 0x4000) == 0x4000)
            {
                J2534_Context = "PENDING TASK DONE and Message Ready: ";
                // The purge also re-arms the receive event, and any bytes already queued on
                // channel B are discarded.
                FlushFtdiBuffer(COM_TYPE_B);
            }

            uint thisStaus = (uint)(thisResponseData.Status & 0xFF);

            if (thisStaus == 0)
            {
                return 0;
            }

            // A known status gets just the command name as text, while an unknown one spells out
            // the status byte in hex. uci_LastError is not set here, so the status the setter
            // appends is the one left by the preceding receive.
            if (Enum.IsDefined(typeof(ErrorType.J2534_Status), thisStaus))
            {
                J2534Error_Description = HardwareUCI_LastCommandResponseByte.ToString();
            }
            else
            {
                J2534Error_Description = "-- INTERNAL ERROR of CBOOT << Status 0x"
                                        + thisStaus.ToString("X2")
                                        + ">> with command "
                                        + HardwareUCI_LastCommandResponseByte.ToString()
                                        + " --";
            }

            return thisStaus;
        }

        /// <summary>
        /// Sends the fixed function 0x02, subfunction 0x03 query with an empty payload and a 500 ms
        /// timeout through ItoHardwareUci_SendCommandWaitResponse directly. Its reply Status is
        /// therefore not processed, and no further warning read starts from here. Returns 1 on any
        /// send or receive failure, leaving the stored warning untouched. Returns 0 after storing
        /// byte 0 of the reply as the code and its name or hex text as the description.
        /// </summary>
        private static uint ItoHardwareUci_ReadLastWarning()
        {
            uint ret = (uint)ItoHardwareUci_SendCommandWaitResponse(new UCICommand_t() { Data = new byte[0], Function = 0x02, SubFunction = 0x03 },
                                                  out UCIResponse_t ThisDataToRecover,
                                                  500);
            if (ret != 0)
            {
                return 0x01;
            }

            //==============
            //Recover data
            //==============
            Hardware_UCI_Warning_Code = (UCIWarningCode_e)ThisDataToRecover.Data[0];

            if (Enum.IsDefined(typeof(UCIWarningCode_e), Hardware_UCI_Warning_Code))
            {
                Hardware_UCI_Warning_Description = Hardware_UCI_Warning_Code.ToString();
            }
            else
            {
                Hardware_UCI_Warning_Description = "Unknown warning 0x" + Hardware_UCI_Warning_Code.ToString("X");
            }

            return 0x00; //all went well !
        }

        /// <summary>
        /// Returns the text left by the last warning read or by ClearWarning, or the initial field
        /// text if neither has run.
        /// </summary>
        public static string GetWarningDescription()
        {
            return Hardware_UCI_Warning_Description;
        }

        public static void ClearWarning()
        {
            // Empties the description rather than restoring the initial text, so
            // GetWarningDescription returns an empty string until the next warning is read.
            Hardware_UCI_Warning_Code = UCIWarningCode_e.NO_WARNING;
            Hardware_UCI_Warning_Description = "";
        }

        /// <summary>
        /// Packs Function and SubFunction into one 16-bit value and names it if CommandResponseByte
        /// defines it: 0x10, 0x00 gives ACAN_TRANSMIT or one of its aliases. Otherwise it yields
        /// "IN.0x" plus four hex digits. The result always ends with " :" and a newline.
        /// </summary>
        private static string CommandOrResponseToString(UCICommand_t thisCommand)
        {
            ushort thisStatus = (ushort)((thisCommand.Function << 8) | thisCommand.SubFunction);
            return (Enum.IsDefined(typeof(CommandResponseByte), thisStatus) ? ((CommandResponseByte)thisStatus).ToString() : "IN.0x" + thisStatus.ToString("X4")) + " :" + Environment.NewLine;
        }

        /// <summary>
        /// ExecuteOne sends each channel B command at once; RegisterMultiples makes
        /// ItoHardwareUci_SendWaitResponse queue commands for ExecuteMultiCommands.
        /// </summary>
        public enum UCICommandMode
        {
            ExecuteOne = 0,
            RegisterMultiples = 1
        }
        /// <summary>
        /// Only channel B consults it, and ExecuteMultiCommands sets it back to ExecuteOne before
        /// sending.
        /// </summary>
        private static UCICommandMode HardwareUci_CommandMode = UCICommandMode.ExecuteOne;  //Command mode for ProcessUCICommand

        public static void SetUCICommandsMode(UCICommandMode new_commandMode)
        {
            // The switch examines the current mode, not the requested one. With both defined modes
            // in one case, any new_commandMode is stored, and the exception is reached only if the
            // stored mode is outside the enum.
            switch (HardwareUci_CommandMode)
            {
                case UCICommandMode.ExecuteOne:
                case UCICommandMode.RegisterMultiples:
                    HardwareUci_CommandMode = new_commandMode;
                    break;

                default:
                    throw new Exception("SetUCICommandsMode : The requested mode is not an expected sub-function of transaction control");
            }

        }

        /// <summary>
        /// Both settings apply to the next queued command only: ItoHardwareUci_SendAsPartOfMultiple
        /// writes them into its entry and then restores 0 and 1.
        /// </summary>
        private static uint UCICommand_DelayBeforeExec = 0;  //Delay before executing the next UCI command
        private static byte UCICommand_NrExec = 0x01;       //Nr of executions of the command
        public static void SetNextUCICommandProperty(uint delayBeforeExecution_µs, byte commandRepetitionCount)
        {
            // Delays above 256 are clamped to 256 and a count of 0 becomes 1, so (1000, 0) is
            // stored as 256 and 1.
            UCICommand_DelayBeforeExec = (delayBeforeExecution_µs > 256) ? 256 : delayBeforeExecution_µs;
            UCICommand_NrExec = (commandRepetitionCount == 0 ? (byte)0x01 : (byte)commandRepetitionCount);   //set at least once automatically
        }

        /// <summary>
        /// Concatenated entries of queued commands, each 8 + n bytes: a 16-bit data length n, the
        /// repetition count, a 3-byte delay, Function, SubFunction, then the data.
        /// ExecuteMultiCommands empties it.
        /// </summary>
        private static List<byte> MultipleCommandStack = new List<byte>();
        /// <summary>
        /// This function checks if an UCI command can be placed to the registered command buffer, AKA MultipleCommandStack
        /// </summary>
        private static ErrorType.J2534_Status ItoHardwareUci_SendAsPartOfMultiple(UCICommand_t uciCommand)
        {
            List<byte> toSend;

            // The check adds 14 bytes, 6 more than an entry's 8-byte header, so an accepted entry
            // leaves the stack at 248 bytes or fewer. A stack of 200 with 40 data bytes sums to
            // 254 and is accepted, making the stack 248; 41 data bytes sum to 255 and are refused
            // with CMD_PAYLOAD_TOO_LONG. A refused command keeps the pending delay and count for
            // the next one.
            if ((MultipleCommandStack.Count + uciCommand.Data.Length + 10 + 4) > 254)
            {
                uci_LastError = ErrorType.J2534_Status.CMD_PAYLOAD_TOO_LONG;
                return uci_LastError;
            }

            toSend = new List<byte>();

            //Add data length
            toSend.Add((byte)(uciCommand.Data.Length >> 8));
            toSend.Add((byte)(uciCommand.Data.Length & 0xFF));

            //Add number of repetitions and time delay
            toSend.Add(UCICommand_NrExec);
            // Helper.ValueToByte supplies the delay as three bytes.
            toSend.AddRange(Helper.ValueToByte(UCICommand_DelayBeforeExec, 3));

            //Add command data
            toSend.Add(uciCommand.Function);
            toSend.Add(uciCommand.SubFunction);
            toSend.AddRange(uciCommand.Data);

            //Reinitialize delay and nr exec
            UCICommand_DelayBeforeExec = 0;
            UCICommand_NrExec = 0x01;

            // The count goes into the 2-byte header of the request and is compared with the count
            // the device reports back.
            MultipleCommandStack_NrCommands += 0x01;
            uci_LastError = 0;

            MultipleCommandStack.AddRange(toSend);
            return uci_LastError;
        }

        private static ushort MultipleCommandStack_NrCommands = 0;
        /// <summary>
        /// Ask the device to execute all the commands registered before hande prior to return the response
        /// retreives the answers of every command in the stack
        /// </summary>
        public static uint ExecuteMultiCommands(out MultiResponses[] MultiResponse, uint timeout = 5000)
        {
            // Sends the queued commands as one MULTICOMMAND_EXECUTE request on channel B: a 16-bit
            // command count followed by the stack. It switches back to ExecuteOne before sending,
            // so the request is itself sent rather than queued, and afterwards empties the stack
            // and zeroes the count whatever the outcome. The returned uint is the status of the
            // whole request, and MultiResponse holds the parsed per-command replies or stays empty
            // if parsing fails.
            ErrorType.J2534_Status ret;

            //Form the request
            byte[] toSend = new byte[2 + MultipleCommandStack.Count];
            //add UCI number of commands
            toSend[0x00] = (byte)(MultipleCommandStack_NrCommands >> 8);
            // With the queue capped at 248 bytes, the request is at most 250 bytes, inside the
            // 254-byte payload limit of ItoHardwareUci_SendWaitResponse.
            toSend[0x01] = (byte)(MultipleCommandStack_NrCommands & 0xFF);

            MultiResponse = new MultiResponses[0];


            //Add the commands
            Array.Copy(MultipleCommandStack.ToArray(), 0x00, toSend, 2, MultipleCommandStack.Count);

            //restore some variables
            HardwareUci_CommandMode = UCICommandMode.ExecuteOne;

            // When the send itself fails, rep is null, so the parse below throws and only the
            // catch's description is set.
            ret = ItoHardwareUci_SendWaitResponse(CommandResponseByte.MULTICOMMAND_EXECUTE,
                                                toSend,
                                                out byte[] rep,
                                                timeout);

            //Reset variables
            UCICommand_DelayBeforeExec = 0;
            // Cleared before parsing so a parse failure still leaves an empty queue for the next
            // batch.
            MultipleCommandStack.Clear();
            List<MultiResponses> TmpMultiResp = new List<MultiResponses>();
            try
            {
                ushort nrRespInputByte = rep[0];
                nrRespInputByte = (ushort)(nrRespInputByte << 8);
                nrRespInputByte = (ushort)(nrRespInputByte | rep[1]);
                // A count mismatch only writes a description; parsing continues with the count the
                // device reported.
                if (nrRespInputByte != MultipleCommandStack_NrCommands)
                {
                    J2534Error_Description = "ошибка: Multicommand message number mismatch: commands processed " + nrRespInputByte.ToString() + " of " + MultipleCommandStack_NrCommands.ToString() + Environment.NewLine;
                    J2534Error_Description = J2534Error_Description + "Expected ForceRendering : " + ret.ToString();
                }
                // Extract response
                uint buffIdx = 2;
                // Each reply entry is a 16-bit data length read through
                // Helper.GetUInt16_UpdateIdx, which takes buffIdx by ref, then a big-endian
                // response code, then that many data bytes. Code bytes 10 00, for example, give
                // ACAN_TRANSMIT.
                for (ushort idx = 0; idx < nrRespInputByte; idx++)
                {
                    MultiResponses t;
                    ushort ThisResponseInputByte = Helper.GetUInt16_UpdateIdx(rep, ref buffIdx);

                    t = new MultiResponses();
                    t.thisResponseType = (CommandResponseByte)((((ushort)(rep[buffIdx++])) << 8) | rep[buffIdx++]);

                    t.thisResponseData = new byte[ThisResponseInputByte];
                    // A length reaching past the end of rep makes Array.Copy throw. The catch then
                    // leaves MultiResponse as the empty array set earlier, so entries parsed
                    // before the failure are not returned.
                    Array.Copy(rep, buffIdx, t.thisResponseData, 0x00, t.thisResponseData.Length);
                    buffIdx = (uint)(buffIdx + t.thisResponseData.Length);
                    TmpMultiResp.Add(t);
                }
                MultiResponse = TmpMultiResp.ToArray();
            }
            catch (Exception)
            {
                J2534Error_Description = "ошибка: Missing/Corrupted multicommand answer";
            }
            // Reset only after parsing because the mismatch check above compares against it.
            MultipleCommandStack_NrCommands = 0;
            return (uint)ret;
        }

        /// <summary>
        /// One per-command reply from ExecuteMultiCommands: the response code read from the entry
        /// and a copy of its data bytes.
        /// </summary>
        public struct MultiResponses
        {
            public CommandResponseByte thisResponseType;    //Type de la commande
            public byte[] thisResponseData;
        }
    }
}
