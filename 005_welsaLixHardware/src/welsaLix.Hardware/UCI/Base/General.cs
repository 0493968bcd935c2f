/*
 * Manages the lifecycle of a device reached through two FTDI serial ports. OpenDevice opens both
 * ports and talks to the bootloader. Connect jumps into the application firmware, resets its
 * protocol stacks to defaults and checks it with an echo ping; Disconnect and CloseDevice undo
 * these steps. State is shared across threads through static volatile flags: OpenDevice sets
 * IsOpen and InterfaceReady, Connect sets ApplicationStarted, and CloseDevice clears them, so the
 * order is OpenDevice, Connect, then Disconnect or CloseDevice. The other methods send one
 * request/response command each to read identity, firmware or build data, and report failure as a
 * nonzero UInt32 code.
 */
using welsaLix.Hardware.UCI.Communication;
using welsaLix.Hardware.UCI.InputOutput;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace welsaLix.Hardware.UCI.Base
{
    public partial class General
    {
        // Error details added for exception case
        public static string ErrorDescription { get => Global.ErrorType.LastError; set => Global.ErrorType.LastError = "R:" + value; }

        #region Classes
        /// <summary>
        /// These values are cast to UInt16 and passed unchanged to CAN.ExecuteSpecialSequence by
        /// the two obsolete methods below.
        /// </summary>
        public enum SpecialSequence : UInt16
        {
            RESERVED_FOR_JOJO_TEST = 0x0000,
            CAN_SIEMENS_1 = 0x0001,
            CAN_SIEMENS_2 = 0x0002,
            CAN_SIEMENS_3 = 0x0003,
            DAP_ACTIVATE_CERBERUS = 0x0004,
            LOGGER_SET_LAYER = 0x1000,
            LOGGER_SET_PREMIDSUFFIX = 0x1001,
            LOGGER_KWP_MODE21_REQ = 0x1010,
            LOGGER_KWP_MODE22_REQ = 0x1011,
            LOGGER_UDS_MODE22_REQ = 0x1012,
            LOGGER_KWP_MODE2C_REQ = 0x1013,
            LOGGER_UDS_MODE2C_REQ = 0X1014,
            LOGGER_DELCO_MODE2C_REQ = 0x1015,
            LOGGER_MODE23_INIT = 0x1016,
            LOGGER_MODE23_GROUP = 0x1017,
            LOGGER_KWP_MODE23_REQ = 0x1018,
            LOGGER_UDS_MODE23_REQ = 0x1019,
            LOGGER_DELCO_MODE23_REQ = 0x101A,
        }
        #endregion
        #region private variables
        /// <summary>
        /// Serializes the check-and-open part of OpenDevice, so two callers cannot both see IsOpen
        /// false and open the ports; the bootloader handshake after it runs outside the lock.
        /// </summary>
        private static readonly object fw_update_lock = new object();
        /// <summary>
        /// Set true by OpenDevice once both ports are open, and false again when a later OpenDevice
        /// step fails or CloseDevice succeeds; while it is true, a second OpenDevice returns 0x102.
        /// </summary>
        internal static volatile bool IsOpen = false;
        internal static volatile bool CloseRequested = false;
        /// <summary>
        /// True once the bootloader answered identification, or at once in jump mode; Connect
        /// refuses to run until then.
        /// </summary>
        internal static volatile bool InterfaceReady = false;
        /// <summary>
        /// Set by Connect only after the echo ping matches; WaitForReconnection and
        /// AskForInterfaceClose poll it in sleep loops, which is why it is volatile.
        /// </summary>
        internal static volatile bool ApplicationStarted = false;
        internal static volatile bool FirmwareUpdateRequired = false;
        /// <summary>
        /// When true, OpenDevice skips flushing and bootloader identification, Connect skips the
        /// jump to application, and CloseDevice skips the hardware reset, so the device stays in
        /// application mode.
        /// </summary>
        private static volatile bool JumpCommandWasGiven = false;
        #endregion

        /// <summary>
        /// Returns the value of the first entry in current_config_value whose feature and parameter
        /// both match. Only ISOTP and TP20 are searched; any other feature yields false and value
        /// 0. SoftwareReset must have filled the list first, since a null list throws on Count.
        /// param must be a boxed value of the matching Parameter enum, or the cast throws.
        /// </summary>
        private static bool IsFeatureStored(Initialization.FeatureType feature, object param, out uint value)
        {
            value = 0;
            bool ret = false;
            if (feature == Initialization.FeatureType.ISOTP)
            {
                for (int i = 0; i < current_config_value.Count; i++)
                {
                    if (current_config_value[i].m_feature == Initialization.FeatureType.ISOTP && (IsoTp.Parameter)current_config_value[i].m_parameter == (IsoTp.Parameter)param)
                    {
                        value = current_config_value[i].m_value;
                        ret = true;
                        break;
                    }
                }
            }
            else if (feature == Initialization.FeatureType.TP20)
            {
                for (int i = 0; i < current_config_value.Count; i++)
                {
                    if (current_config_value[i].m_feature == Initialization.FeatureType.TP20 && (TP20.Parameter)current_config_value[i].m_parameter == (TP20.Parameter)param)
                    {
                        value = current_config_value[i].m_value;
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Snapshot of Initialization.initList taken by SoftwareReset; ToList builds a new list,
        /// but its InitObject entries are the same objects.
        /// </summary>
        public static List<Initialization.InitObject> current_config_value;
        /// <summary>
        /// Uses the non-short-circuit | so every clear and reset call runs even after one fails;
        /// the result is nonzero if any step returned nonzero, but the OR loses which step it was.
        /// </summary>
        private static UInt32 SoftwareResetInternal()
        {
            // clear all filters, clear all rx & tx buffers etc
            return CAN.SetFiltersBlockAll(CAN.DEFAULT_CAN_CHANNEL) | CAN.SetFiltersBlockAll(CAN.SECONDARY_CAN_CHANNEL)
                | CAN.ClearRxBuffer(CAN.DEFAULT_CAN_CHANNEL) | CAN.ClearRxBuffer(CAN.SECONDARY_CAN_CHANNEL)
                | CAN.ClearTxBuffer(CAN.DEFAULT_CAN_CHANNEL) | CAN.ClearTxBuffer(CAN.SECONDARY_CAN_CHANNEL)
                | CAN.StopPeriodicMessage(0, CAN.DEFAULT_CAN_CHANNEL) | CAN.StopPeriodicMessage(0, CAN.SECONDARY_CAN_CHANNEL)
                | IsoTp.ResetFilter(IsoTp.TargetStack.Stack1) | IsoTp.ClearRxBuffer(IsoTp.TargetStack.Stack1) | IsoTp.ClearTxBuffer(IsoTp.TargetStack.Stack1)
                | IsoTp.ResetFilter(IsoTp.TargetStack.Stack2) | IsoTp.ClearRxBuffer(IsoTp.TargetStack.Stack2) | IsoTp.ClearTxBuffer(IsoTp.TargetStack.Stack2)
                | TP20.ClearRxBuffer() | TP20.ClearTxBuffer()
                | GPIO.ResetS1S2()
                | UART_CAN.ClearRxBuffer() | UART_CAN.ClearTxBuffer()
                | UART_KLINE.ClearRxBuffer() | UART_KLINE.ClearTxBuffer()
                | UART_GPIO.ClearRxBuffer() | UART_GPIO.ClearTxBuffer()
                ;
        }
        /// <summary>
        /// Rebuilds the default configuration, then pushes each entry to its protocol stack.
        /// Entries whose feature has no case here (GENERAL, CAN, GPIO) are skipped, and the current
        /// list holds only ISOTP and TP20 entries.
        /// </summary>
        public static UInt32 SoftwareReset()
        {
            UInt32 error = 0;

            Initialization.buildInitConfig();

            current_config_value = Initialization.initList.ToList();

            error = 0;

            foreach (Initialization.InitObject obj in Initialization.initList)
            {
                switch (obj.m_feature)
                {
                    default:
                        break;
                    case Initialization.FeatureType.ISOTP:
                        error = IsoTp.SetConfiguration((IsoTp.Parameter)obj.m_parameter, obj.m_value);
                        break;
                    case Initialization.FeatureType.TP20:
                        error = TP20.SetConfiguration((TP20.Parameter)obj.m_parameter, obj.m_value);
                        break;
                    case Initialization.FeatureType.UART_CAN:
                        error = UART_CAN.SetConfiguration((UART_CAN.Parameter)obj.m_parameter, obj.m_value);
                        break;
                    case Initialization.FeatureType.UART_KLINE:
                        error = UART_KLINE.SetConfiguration((UART_KLINE.Parameter)obj.m_parameter, obj.m_value);
                        break;
                }

                // Returns at the first nonzero code, so later entries stay unapplied and no buffer
                // is cleared.
                if (error != 0)
                {
                    return error;
                }
            }

            // A failure here is only noted in ErrorDescription and is not part of the returned
            // code. The setter prefixes "R:" to whatever it receives, so += yields "R:" followed
            // by the previous LastError text and this suffix.
            if (SoftwareResetInternal() != 0)
            {
                ErrorDescription += ", unable to load default configuration for CAN";
            }
            // error is 0 here, since any nonzero value returned earlier. The GPIO results are
            // ORed, so every position is still set to tristate while any single failure makes the
            // return nonzero.
            foreach (GPIO.Position GPIOPos in Enum.GetValues(typeof(GPIO.Position)))
            {
                error |= GPIO.SetVoltage(GPIOPos, GPIO.Voltage.TRISTATE);
            }
            return error;
        }

        // DLL is open when the communication layer is opened, maybe use a pool to track devices
        public static UInt32 OpenDevice()
        {
            return OpenDevice(out _);
        }
        /// <summary>
        /// Returns 0x102 if already open, 0x05 on a port, flush or baud-rate failure, 0x103 if
        /// identification never succeeded, and otherwise 0.
        /// </summary>
        public static UInt32 OpenDevice(out bool firmwareUpdateNeeded)
        {
            uint ret = 0;
            firmwareUpdateNeeded = false;
            Stopwatch chrono = new Stopwatch();
            chrono.Restart();

            lock (fw_update_lock)
            {
                if (IsOpen)
                {
                    ErrorDescription = "Unable to open the device because the device is already open";
                    return 0x102;
                }
                InterfaceReady = false;
                ret = 0;
                // Any port still open from an earlier session is closed and reopened, so both
                // indices 0 and 1 start from a fresh handle; a failure returns 0x05 with the lock
                // released and IsOpen still false.
                for (int port_index = 0; port_index < 2; port_index++)
                {

                    if (FtdiInterface.IsInterfaceOpened(port_index))
                    {
                        if (FtdiInterface.CloseInterface(port_index) != 0)
                        {
                            ErrorDescription = Global.ErrorType.GetLastHardwareErrorDescription();
                            ret = 0x05;
                            return ret;
                        }
                    }

                    if (!FtdiInterface.OpenInterface(port_index))
                    {
                        ErrorDescription = Global.ErrorType.GetLastHardwareErrorDescription();
                        ret = 0x05;
                        return ret;
                    }
                }

                IsOpen = true;
            }

            // In jump mode the handshake is skipped and firmwareUpdateNeeded stays false.
            if (JumpCommandWasGiven)
            {
                InterfaceReady = true;
                return 0;
            }

            // On these failures IsOpen is reset but the ports stay opened; the next OpenDevice
            // closes them before reopening.
            if (FtdiInterface.FlushFtdiBuffer(0) != 0)
            {
                IsOpen = false;
                chrono.Stop(); chrono = null;
                return 0x05;
            }
            if (FtdiInterface.FlushFtdiBuffer(1) != 0)
            {
                IsOpen = false;
                chrono.Stop(); chrono = null;
                return 0x05;
            }

            if (Bootloader.SetBaudrate() != 0)
            {
                IsOpen = false;
                chrono.Stop(); chrono = null;
                return 0x05;
            }
            ret = 0x103;
            int retry = 0;
            // Tries identification at most three times, with a hardware reset after each failure,
            // and stops early if a reset fails. Example: two failures then a success give retry 3,
            // two resets and ret 0; three failures give three resets and ret 0x103.
            do
            {
                retry++;
                if (Bootloader.Identification() == 0)
                {
                    ret = 0;
                    InterfaceReady = true;
                    break;
                }
            } while (Bootloader.HardwareReset() == 0 && retry < 3);

            // Runs whether or not identification succeeded, and its result is also stored in
            // FirmwareUpdateRequired.
            Bootloader.CheckUpdateNeeded(out firmwareUpdateNeeded);
            FirmwareUpdateRequired = firmwareUpdateNeeded;

            chrono.Stop(); chrono = null;

            // failed, so close the device
            if (ret != 0)
            {
                IsOpen = false;
            }

            return ret;
        }

        /// <summary>
        /// The hardware reset's result is ignored. If either port fails to close it returns 0x05
        /// with all flags unchanged; only a full close clears CloseRequested, InterfaceReady,
        /// ApplicationStarted and IsOpen.
        /// </summary>
        public static UInt32 CloseDevice()
        {
            UInt32 vErr = 0;
            if (!JumpCommandWasGiven) // Don't reset the hardware to stay in application mode
            {
                Bootloader.HardwareReset();
            }

            // close serial device
            if (FtdiInterface.IsInterfaceOpened(0))
            {
                if (FtdiInterface.CloseInterface(0) != 0)
                {
                    return 0x05;
                }
            }

            if (FtdiInterface.IsInterfaceOpened(1))
            {
                if (FtdiInterface.CloseInterface(1) != 0)
                {
                    return 0x05;
                }
            }

            CloseRequested = false;
            InterfaceReady = false;
            ApplicationStarted = false;
            IsOpen = false;

            return vErr;
        }
        /// <summary>
        /// Needs a successful OpenDevice (InterfaceReady), else returns 0x0102. It jumps to the
        /// application firmware, waits 200 ms, flushes port 1, resets all stacks to defaults, then
        /// echoes a 20-byte random ping on bus 1. The SoftwareReset code is returned only after a
        /// matching ping, so ApplicationStarted can be true while the return is nonzero.
        /// </summary>
        public static UInt32 Connect()
        {
            UInt32 ret = 0;

            if (!InterfaceReady)
            {
                return 0x0102;
            }

            // Cleared before the jump, so WaitForReconnection cannot report success while the
            // device is switching.
            ApplicationStarted = false; // it is not yet.

            if (!JumpCommandWasGiven && Bootloader.JumpToApplicationSoftware(0) != 0)
            {
                ErrorDescription = "Unable to start UCI elec application" + Global.ErrorType.GetLastHardwareErrorDescription();
                return 1;
            }
            Thread.Sleep(200); // should return as soon as serial isn't busy anymore
            if (FtdiInterface.FlushFtdiBuffer(1) != 0)
            {
                return 1;
            }

            ret = SoftwareReset();

            // Ping the device to test
            byte[] pingContent = new byte[20];
            // With random content, a stale reply left in the buffer is unlikely to pass the
            // SequenceEqual check below.
            new Random().NextBytes(pingContent);
            byte[] retContent;
            if (Ping(pingContent, out retContent, 1) != 0)
            {
                ErrorDescription = "Unable to ping the device after attempting to connect";
                return 1;
            }
            // SequenceEqual requires equal length and identical bytes in the same order.
            if (!Enumerable.SequenceEqual(retContent, pingContent))
            {
                ErrorDescription = "Device responded to ping with invalid response";
                return 1;
            }

            ApplicationStarted = true;

            return ret;
        }


        /// <summary>
        /// Polls every 100 ms and returns 0 once the application is started with no close pending,
        /// or 0x110 after timeout ms. The check runs before the first sleep, so timeout 0 still
        /// checks once, then sleeps 100 ms and returns 0x110.
        /// </summary>
        public static UInt32 WaitForReconnection(UInt32 timeout)
        {
            Stopwatch chrono = new Stopwatch();
            chrono.Restart();
            UInt32 ret = 0x110;
            do
            {
                if (!CloseRequested && (ApplicationStarted))
                {
                    ret = 0;
                    break;
                }
                Thread.Sleep(100);
            } while (chrono.Elapsed.TotalMilliseconds < (double)timeout);
            chrono.Stop(); chrono = null;

            return ret;
        }
        /// <summary>
        /// Does nothing unless InterfaceReady. It sets CloseRequested, then waits until something
        /// clears it (CloseDevice does), then until InterfaceReady and ApplicationStarted are true
        /// again. All three loops share one stopwatch, so the whole wait ends at most one 100 ms
        /// sleep after SOFTWARE_RESET_MAXIMUM_WAIT_TIME_MS, and nothing reports which phases
        /// completed.
        /// </summary>
        public static void AskForInterfaceClose()
        {
            if (InterfaceReady)
            {
                Stopwatch chrono = new Stopwatch();
                chrono.Restart();
                CloseRequested = true;
                while ((CloseRequested == true) && (chrono.Elapsed.TotalMilliseconds < (double)SOFTWARE_RESET_MAXIMUM_WAIT_TIME_MS)) { Thread.Sleep(100); } //Wait while this interface is still listening
                while ((InterfaceReady == false) && (chrono.Elapsed.TotalMilliseconds < (double)SOFTWARE_RESET_MAXIMUM_WAIT_TIME_MS)) { Thread.Sleep(100); } //Wait while the interface is not closed (its output should be "stored")
                while ((ApplicationStarted == false) && (chrono.Elapsed.TotalMilliseconds < (double)SOFTWARE_RESET_MAXIMUM_WAIT_TIME_MS)) { Thread.Sleep(100); } //Wait while the bootloader is not running (reset the device)
            }
        }

        /// <summary>
        /// ApplicationStarted is cleared even when SoftwareReset fails.
        /// </summary>
        public static UInt32 Disconnect()
        {
            UInt32 retDisconnect = SoftwareReset();
            ApplicationStarted = false;
            return retDisconnect;
        }

        /// <summary>
        /// Sends the data as a ping request and waits up to 500 ms; the caller compares the echo
        /// itself, as Connect does.
        /// </summary>
        public static uint Ping(byte[] pingData, out byte[] pingResponse, int bus = (int)CommunicationSerialBus.LegacyDefaultSerialBus)
        {
            return FtdiInterface.SendAndWaitResponse(bus, FtdiInterface.CommandResponseByte.cmd_b0_PingRequest, pingData, out pingResponse, 500); // 0x18
        }

        /// <summary>
        /// Skips the first two response bytes and formats fields at fixed offsets in the rest:
        /// bytes 0-2 as text, byte 3, bytes 7-8, a certification flag at 16, byte 17 and bytes
        /// 18-19. The response must hold at least 22 bytes, or the copy or a field read throws.
        /// </summary>
        public static UInt32 ReadSerialNumber(out String serial)
        {
            UInt32 retReadSerialNumber = 0;
            byte[] bufferresponse;
            const int FirstIndexData = 2;

            serial = "";
            int dev = (int)CommunicationSerialBus.LegacyDefaultSerialBus;
            var subcommand = (ushort)FtdiInterface.CommandResponseByte.cmd_b0_Ext_ReadSerialNumber;
            byte[] buffer = new byte[1]
            {
                (byte)ExtendedCommandsIds.ReadSerialNum // sub command = SERIAL NUMBER
            };
            retReadSerialNumber = FtdiInterface.SendAndWaitResponse(dev, (FtdiInterface.CommandResponseByte)subcommand, buffer, out bufferresponse, 300);
            // analysis
            if (retReadSerialNumber != 0) return retReadSerialNumber;

            byte[] responseData = new byte[bufferresponse.Length - FirstIndexData];
            Array.Copy(bufferresponse, FirstIndexData, responseData, 0, responseData.Length);
            serial += ("\nHardware revision: " + System.Text.Encoding.Default.GetString(responseData, 0, 3));
            serial += (Environment.NewLine);
            serial += ("Manufacture date: " + BitConverter.ToString(responseData, 3, 1));
            serial += (Environment.NewLine);
            // The two bytes are shown as hex with the dash removed, e.g. 0x12 and 0x34 become
            // "1234".
            serial += ("Serial No.: " + BitConverter.ToString(responseData, 7, 2).Replace("-", ""));
            serial += (Environment.NewLine);

            // Only the exact value 0x01 counts as certified; the "\n" followed by
            // Environment.NewLine leaves a blank line after the status.
            if (responseData[16] == 0x01) serial += ("Status: Certified\n");
            else serial += ("Status: Uncertified\n");
            serial += (Environment.NewLine);
            serial += ("UNR equipment code: " + BitConverter.ToString(responseData, 17, 1));
            serial += (Environment.NewLine);
            serial += ("Bootloader version: " + BitConverter.ToString(responseData, 18, 2).Replace("-", ""));
            return 0;
        }
        /// <summary>
        /// Decodes the whole response as ASCII, with no offset or trimming.
        /// </summary>
        public static UInt32 GetCompilationTime(out String CompilationTime)
        {
            UInt32 retGetFirmwareVersion = 0;
            const int FirstIndexData = 0;
            byte[] bufferresponse;

            CompilationTime = "";
            int dev = (int)CommunicationSerialBus.LegacyDefaultSerialBus;
            var subcommand = (ushort)FtdiInterface.CommandResponseByte.cmd_b0_Ext_GetFirmwareBuildDate;
            byte[] buffer = new byte[0];
            retGetFirmwareVersion = FtdiInterface.SendAndWaitResponse(dev, (FtdiInterface.CommandResponseByte)subcommand, buffer, out bufferresponse, 300);
            // analysis
            if (retGetFirmwareVersion != 0) return retGetFirmwareVersion;

            byte[] responseData = new byte[bufferresponse.Length - FirstIndexData];
            Array.Copy(bufferresponse, FirstIndexData, responseData, 0, responseData.Length);
            CompilationTime = System.Text.Encoding.ASCII.GetString(responseData);
            return retGetFirmwareVersion;
        }
        /// <summary>
        /// Clears the local warning state before asking the device to reset its warnings; the
        /// response payload is ignored and only the transport status is returned.
        /// </summary>
        public static UInt32 ResetWarning()
        {
            FtdiInterface.ClearWarning();
            UInt32 retResetWarning = 0;
            byte[] bufferresponse;

            int dev = (int)CommunicationSerialBus.LegacyDefaultSerialBus;
            var subcommand = Extended.ResetWarnings;
            byte[] buffer = new byte[0];
            retResetWarning = FtdiInterface.SendAndWaitResponse(dev, (FtdiInterface.CommandResponseByte)subcommand, buffer, out bufferresponse, 300);
            // analysis
            return retResetWarning;
        }
        /// <summary>
        /// Decodes the full response as ASCII; the overload below parses the result.
        /// </summary>
        public static UInt32 GetFirmwareVersion(out String FwVersion)
        {
            UInt32 retGetFirmwareVersion = 0;
            const int FirstIndexData = 0;
            byte[] bufferresponse;

            FwVersion = "";
            int dev = (int)CommunicationSerialBus.LegacyDefaultSerialBus;
            var subcommand = Extended.GetFwVersion;
            byte[] buffer = new byte[0];
            retGetFirmwareVersion = FtdiInterface.SendAndWaitResponse(dev, (FtdiInterface.CommandResponseByte)subcommand, buffer, out bufferresponse, 300);
            // analysis
            if (retGetFirmwareVersion != 0) return retGetFirmwareVersion;

            byte[] responseData = new byte[bufferresponse.Length - FirstIndexData];
            Array.Copy(bufferresponse, FirstIndexData, responseData, 0, responseData.Length);
            //extract firmware version
            FwVersion = System.Text.Encoding.ASCII.GetString(responseData);
            return retGetFirmwareVersion;
        }
        /// <summary>
        /// Splits the version text and reads parts 1 and 2 as major and minor, ignoring part 0;
        /// e.g. parts "V", "2", "15" give 2 and 15. Any communication error becomes 1, while fewer
        /// than three parts or a non-numeric part throws instead of returning a code.
        /// </summary>
        public static UInt32 GetFirmwareVersion(out uint MajorVersion, out uint MinorVersion)
        {
            UInt32 errGetFirmwareVersion = 0;
            string fwVersion;
            MinorVersion = MajorVersion = 0;
            errGetFirmwareVersion = GetFirmwareVersion(out fwVersion);
            if (errGetFirmwareVersion != 0)
            {
                return 1;//error
            }
            String[] t = fwVersion.Split(Global.StringSeparators.VersionSeparator);
            MajorVersion = uint.Parse(t[1]);
            MinorVersion = uint.Parse(t[2]);

            return 0;
        }
        /// <summary>
        /// Both obsolete methods forward the same call.
        /// </summary>
        [Obsolete("This method is obsolete. Dedicated Script to be used instead", false)]
        public static UInt32 set_special_sequence(SpecialSequence sequence_ID, uint[] sequence_parameter)
        {
            return CAN.ExecuteSpecialSequence((UInt16)sequence_ID, sequence_parameter);
        }

        [Obsolete("This method is obsolete. Dedicated Script to be used instead", false)]
        public static UInt32 can_set_special_sequence(SpecialSequence sequence_ID, uint[] sequence_parameter)
        {
            return CAN.ExecuteSpecialSequence((UInt16)sequence_ID, sequence_parameter);
        }

        /// <summary>
        /// Reads the inclusive range from addr to addr + totalSize - 1, e.g. addr 0x1000 with
        /// totalSize 0x100 reads 0x1000 to 0x10FF. interframe_100us and nbBytes are cast to byte,
        /// so values above 255 keep only their low 8 bits.
        /// </summary>
        public static UInt32 UdsFirmwareReadMemoryByAddress(UInt32 CANID, UInt32 addr, UInt32 totalSize, out byte[] data, uint interframe_100us = 0, uint addressAndLengthFormatIdentifier = 0x14, uint nbBytes = 0x04)
        {
            Legacy.Mode23Accelerated modeSender = new Legacy.Mode23Accelerated(CANID, 0, addressAndLengthFormatIdentifier, (byte)nbBytes);
            modeSender.SetInterRequestTiming((byte)interframe_100us);
            return modeSender.ReadRange(addr, addr + totalSize - 1, out data);
        }
    }
}
