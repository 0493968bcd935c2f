using System;
using System.Collections.Generic;
using System.Diagnostics;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware.UCI.Communication
{
    /// <summary>
    /// Class containing method for CAN bus handling.
    /// </summary>
    public partial class CAN
    {
        #region Member Variables
        
        /// <summary>
        /// Queue of CAN messages received, and not yet read (CAN Bus 1).
        /// </summary>
        static Queue<CanMessage> Messages = new Queue<CanMessage>();
        
        /// <summary>
        /// Queue of CAN messages received, and not yet read (CAN Bus 2).
        /// </summary>
        static Queue<CanMessage> Messages2 = new Queue<CanMessage>();
        
        /// <summary>
        /// CAN sending mode.
        /// </summary>
        static FrameType NormalSendFrameType = FrameType.DiffId_DiffDlc;
        
        /// <summary>
        /// CAN sending mode (used for WaitAndCheckRx_SendAndReceive).
        /// </summary>
        static FrameType WaitSendAndRxFrameType = FrameType.SameId_SameFdDlc;
        
        /// <summary>
        /// Special Sequence script (sending CAN).
        /// </summary>
        static byte[] SpecialSequenceScript = new byte[] {
            0x00, 0xAD, 0xFF, 0x21, 
            0x00, 0x00, 0x01, 0x20, 
            0x14, 0x36, 0x21, 0x03, 
            0x14, 0x37, 0x22, 0x03, 
            0x00, 0x00, 0x16, 
            0x4C, 0x1E, 0x18, 
            0x3A, 0x12, 
            0x14, 0x2D, 0x03, 0x00, 
            0x05, 0x6D, 0x43, 0x3C, 0x06, 0xA6, 0x3E, 0xBD, 
        };
        
        /// <summary>
        /// CSF file of <c>SpecialSequenceScript</c>.
        /// </summary>
        static byte[] SpecialSequenceScriptCsf = new byte[] {
            0x45, 0x53, 0x42, 0x53, 0x18, 0x83, 0x04, 0x58, 0x00, 0x00, 0x00, 0x00, 0x34, 0x00, 0x31, 0x00, 0x32, 0x00, 0x31, 0x00, 0x45, 0x00,
            0x33, 0x00, 0x00, 0x00, 0xAB, 0x00, 0x00, 0x00, 0x24, 0x54, 0x78, 0x64, 0x1F, 0x87, 0x25, 0x6C, 0xA0, 0x16, 0x40, 0xE5, 0x06, 0x20,
            0x01, 0xE1, 0x02, 0x20, 0x20, 0x66, 0x09, 0x00, 0x00, 0x2E, 0x14, 0x1E, 0x03, 0x64, 0x0F, 0x6C, 0x03, 0xCA, 0xF3, 0x9B, 0x00, 0x00,
            0x00, 0x40, 0x00, 0x26, 0xCB, 0x5D, 0xB3, 0x18, 0xA6, 0x16, 0xD1, 0x1D, 0xDE, 0x68, 0x64, 0x4B, 0x72, 0x8A, 0x2F, 0xBB, 0x6F, 0xE9,
            0xE0, 0xD1, 0x52, 0x28, 0x8B, 0x4E, 0x9C, 0x45, 0x5E, 0xD9, 0xC4, 0xFB, 0x38, 0x01, 0xBA, 0x69, 0x7A, 0xB4, 0x70, 0x8F, 0x30, 0x97,
            0xE3, 0x1E, 0xF7, 0x42, 0xCD, 0x1B, 0x4E, 0x6C, 0x3E, 0xE7, 0xAE, 0x59, 0x7C, 0xC4, 0x07, 0x3C, 0x77, 0x13, 0xA0, 0x8F, 0x9F, 0xA3,
            0xF6, 0x2D, 0x66, 0xA0, 0x02, 0x21, 0x27, 0x41, 0xC3, 0x6D, 0x8F, 0x37, 0xEC, 0x9D, 0xE4, 0xFB, 0xDA, 0xE7, 0x92, 0x3C, 0x0D, 0xDF,
            0x32, 0x0D, 0x66, 0x4F, 0x1C, 0xCA, 0x43, 0x9F, 0x9E, 0xEB, 0x42, 0x10, 0x98, 0x6C, 0xBB, 0x43, 0xDF, 0x7C, 0x70, 0xF5, 0x57, 0x0E,
            0x4B, 0x77, 0xE8, 0x78, 0x96, 0x68, 0xDE, 0x9F, 0x2E, 0x2A, 0x72, 0xA8, 0x7B, 0x5D, 0x4F, 0xA0, 0xF1, 0xED, 0x97, 0x8B, 0x53, 0x69,
            0xC4, 0xEC, 0xAC, 0xF0, 0x23, 0x84, 0x96, 0xA6, 0xA8, 0x28, 0x53, 0xFC, 0x50, 0xA5, 0x7F, 0xB8, 0xA2, 0x94, 0x98, 0x33, 0x36, 0xE7,
            0xB2, 0xC1, 0xCB, 0x3B, 0xA7, 0x07, 0xA4, 0xA6, 0x1C, 0x80, 0x05, 0x31, 0x7F, 0x52, 0xE9, 0x05, 0x22, 0x78, 0xE2, 0xA0, 0xE7, 0x3A,
            0x07, 0x7F, 0x5B, 0xBD, 0x31, 0x92, 0xC8, 0x87, 0x11, 0xE5, 0xEE, 0xAC, 0x9A, 0xB9, 0xB9, 0x71, 0x51, 0xE7, 0xFB, 0x7D, 0x89, 0x0F,
            0x06, 0x50, 0x84, 0x3A, 0xC6, 0x70, 0xF0, 0xC9, 0xEA, 0x1A, 0x9A, 0xAE, 0xBC, 0xE2, 0xE9, 0x7B, 0x2D, 0x3C, 0x66, 0x41, 0xE2, 0xE4,
            0x6D, 0x1A, 0x8F, 0xD6, 0x1B, 0x12, 0x9B, 0x01, 0xC9, 0x86, 0xC8, 0xBA, 0xF2, 0x78, 0x52, 0x35, 0x57, 0x72, 0xFD, 0xC5, 0xAF, 0xB9,
            0x85, 0xEA, 0x0F, 0x12, 0xAD, 0x5E, 0x62, 0xFD, 0xFE, 0xE1, 0x58, 0x48, 0x68, 0x51, 0xF2, 0xBD, 0x80, 0x60, 0x06, 0x09, 0xC6, 0x28,
            0x5E, 0x5A, 0xE5, 0x03, 0x23, 0x32, 0x25, 0x04,
        };
        #endregion Member Variables
        
        #region Properties
        
        /// <summary>
        /// Obsolete. ErrorDescription should be directed to ErrorType class.
        /// </summary>
        public static string ErrorDescription
        {
            // Reading returns the shared ErrorType.LastError, which any class using ErrorType may
            // have set.
            get { return ErrorType.LastError; }
            // Every assignment is prefixed, e.g. setting "x" stores "CAN - x". A read followed by
            // a write therefore adds the prefix again.
            set { ErrorType.LastError = "CAN - " + value; }
        }
        #endregion Properties

        #region Enums
        
        /// <summary>
        /// Enumeration of MB used internally by UCI/CAN.
        /// </summary>
        public enum UCI_CAN_MB : byte
        {
            /// <summary>
            /// MB reserved for raw CAN Tx messages.
            /// </summary>
            RAW_CAN_TX_MB = 7,
            /// <summary>
            /// MB reserved for ISOTP Tx Data Frames on the first bus.
            /// </summary>
            ISOTP_A_TX_MB = 8,
            /// <summary>
            /// MB reserved for ISOTP Tx Flow Control Frames on the first bus.
            /// </summary>
            ISOTP_A_FLOWCTRL = 9,
            /// <summary>
            /// MB reserved for ISOTP data Frames on the second bus.
            /// </summary>
            ISOTP_B_TX_MB = 10,
            /// <summary>
            /// MB reserved for ISOTP Tx Flow Control Frames on the second bus.
            /// </summary>
            ISOTP_B_FLOWCTRL = 11,
            /// <summary>
            /// MB reserved for TP2.0 Tx MB.
            /// </summary>
            TP20_TX_MB = 12,
            /// <summary>
            /// MB reserved for second TP2.0 Tx MB.
            /// </summary>
            TP20_TX2_MB = 13,
            /// <summary>
            /// MB reserved for tester presence messages.
            /// </summary>
            SCRIPT_TX_MB = 14,
            /// <summary>
            /// MB reserved for periodic messages Tx MB.
            /// </summary>
            CAN_PRDC_TX_MB = 15,
        };

        /// <summary>
        /// Enumeration containing result of comparison if Rx bytes pattern matches (or not) with expected.
        /// </summary>
        public enum WaitAndCheckRxJudgement : byte
        {
            /// <summary>
            /// Match equals MATCH_IS_OK.
            /// </summary>
            MATCH_IS_OK = 0x00,
            /// <summary>
            /// Match equals MATCH_IS_NOK.
            /// </summary>
            MATCH_IS_NOK = 0x01,
            /// <summary>
            /// This has the same value, 0x00, as MATCH_IS_OK, so both send the same judgement byte.
            /// ToString on 0x00 may return either name.
            /// </summary>
            ZeroDontCare = MATCH_IS_OK, // CcpProtocol: a match of the (masked) pattern is OK
        };

        /// <summary>
        /// CAN parameters available (to which setter can be applied).
        /// </summary>
        public enum Parameter : uint
        {
            /// <summary>
            /// Represents Baudrate.
            /// </summary>
            BAUDRATE = 0x01,
            /// <summary>
            /// Represents TX_MODE.
            /// </summary>
            TX_MODE = 0x02,
            /// <summary>
            /// Represents TX_TIMEOUT_100us.
            /// </summary>
            TX_TIMEOUT_100us = 0x03,
            /// <summary>
            /// Represents ALLOW_TX.
            /// </summary>
            ALLOW_TX = 0x04,
            /// <summary>
            /// Represents TX_ALLOW.
            /// </summary>
            TX_ALLOW = 0x04,
            /// <summary>
            /// Represents BAUDRATE_SLOWPHASE.
            /// </summary>
            BAUDRATE_SLOWPHASE = 0x05,
            /// <summary>
            /// Represents BAUDRATE_FASTPHASE.
            /// </summary>
            BAUDRATE_FASTPHASE = 0x06,
            /// <summary>
            /// Represents FD_ISO_SPEC.
            /// </summary>
            FD_ISO_SPEC = 0x07,
            /// <summary>
            /// Represents TX_RETRY_AMOUNT.
            /// </summary>
            TX_RETRY_AMOUNT = 0x08,
            /// <summary>
            /// Represents TX_RETRY_DELAY_100us.
            /// </summary>
            TX_RETRY_DELAY_100us = 0x09,
            /// <summary>
            /// This has the same value, 0x01, as BAUDRATE, so switches on the numeric value handle
            /// it in the BAUDRATE branch. ALLOW_TX and TX_ALLOW share 0x04 in the same way.
            /// </summary>
            BITRATE = BAUDRATE, // name of 008 IsoTpSoftware
        };

        /// <summary>
        /// CAN TX Mode available.
        /// </summary>
        public enum CAN_TX_MODE : uint
        {
            /// <summary>
            /// CAN_TX_MODE_ASYNC.
            /// </summary>
            CAN_TX_ASYNC = 0,
            /// <summary>
            /// CAN_TX_MODE_SYNC.
            /// </summary>
            CAN_TX_SYNC = 1,
            /// <summary>
            /// CAN_TX_MODE_SCRIPT.
            /// </summary>
            CAN_TX_SCRIPT = 2,
        }

        /// <summary>
        /// Enumeration of sendable frame type.
        /// </summary>
        public enum FrameType : int
        {
            /// <summary>
            /// Standard CAN (different ID, different DLC).
            /// </summary>
            DiffId_DiffDlc = 0,
            /// <summary>
            /// CAN FD (same ID, different FD DLC).
            /// </summary>
            SameId_DiffFdDlc = 1, 
            /// <summary>
            /// Standard CAN (same ID, same DLC).
            /// </summary>
            SameId_SameFdDlc = 2, 
        };

        /// <summary>
        /// ESR1, Error Status Register for CAN FD. Data according to ReferenceManual.
        /// </summary>
        enum ESR1 : byte
        {
            /// <summary>
            /// CAN Wake Up Interrupt
            /// </summary>
            WAKINT = 0,
            /// <summary>
            /// CAN Error Interrupt
            /// </summary>
            ERRINT = 1,
            /// <summary>
            /// CAN Error bus off
            /// </summary>
            BOFFINT = 2,
            /// <summary>
            /// CAN frame received
            /// </summary>
            RX = 3,
            /// <summary>
            /// CAN Fault confinement state bit 1
            /// </summary>
            FLTCONF1 = 4,
            /// <summary>
            /// CAN Fault confinement state bit 2
            /// </summary>
            FLTCONF2 = 5,
            /// <summary>
            /// CAN frame transmitted
            /// </summary>
            TX = 6,
            /// <summary>
            /// CAN Idle
            /// </summary>
            IDLE = 7,
            /// <summary>
            /// CAN Rx error warning
            /// </summary>
            RXWRN = 8,
            /// <summary>
            /// CAN Tx error warning
            /// </summary>
            TXWRN = 9,
            /// <summary>
            /// CAN Stuffing error
            /// </summary>
            STFERR = 10,
            /// <summary>
            /// CAN Form error
            /// </summary>
            FRMERR = 11,
            /// <summary>
            /// CAN CRC error
            /// </summary>
            CRCERR = 12,
            /// <summary>
            /// CAN Acknowledge error
            /// </summary>
            ACKERR = 13,
            /// <summary>
            /// CAN Bit 0 error
            /// </summary>
            BIT0ERR = 14,
            /// <summary>
            /// CAN Bit 1 error
            /// </summary>
            BIT1ERR = 15,
            /// <summary>
            /// CAN Rx warning interrupt
            /// </summary>
            RWRNINT = 16,
            /// <summary>
            /// CAN Tx warning interrupt
            /// </summary>
            TWRNINT = 17,
            /// <summary>
            /// CAN Synchronization status
            /// </summary>
            SYNCH = 18,
            /// <summary>
            /// CAN Bus Off done interrupt
            /// </summary>
            BOFFDONEINT = 19,
            /// <summary>
            /// CAN Error in FD part
            /// </summary>
            ERRINT_FAST = 20,
            /// <summary>
            /// CAN Error Overrun
            /// </summary>
            ERROVR = 21,
            /// <summary>
            /// CAN FD Stuffing error
            /// </summary>
            STFERR_FAST = 26,
            /// <summary>
            /// CAN FD Form error
            /// </summary>
            FRMERR_FAST = 27,
            /// <summary>
            /// CAN FD CRC error
            /// </summary>
            CRCERR_FAST = 28,
            /// <summary>
            /// CAN FD Bit 0 error
            /// </summary>
            BIT0ERR_FAST = 30,
            /// <summary>
            /// CAN FD Bit 1 error
            /// </summary>
            BIT1ERR_FAST = 31
        };

        #endregion Enums

        #region Methods
        
        #region Public Methods

        #region Initialize
        
        /// <summary>
        /// Configure CAN interface.
        /// </summary>
        /// <param name="bus">CAN Bus used (CAN A = 0 / CAN B = 1)</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 Initialize(byte bus = 0)
        {
            FtdiInterface.CommandResponseByte responseByte;

            // Clear Rx queue
            if (bus == 0)
            {
                // Bus 0 selects CAN A, and any other value selects CAN B, here and in every method
                // of this class. The local receive queue is emptied before the init command, even
                // if that command then fails.
                Messages.Clear();
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACan_Response;
            }
            else
            {
                Messages2.Clear();
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCan_Response;
            }

            // Empty byte array for sending
            byte[] emptyByteArrayForSend = new byte[1];

            // Send init
            byte[] dontCare;
            // The payload is a single zero byte, and only the status code of the reply is used.
            UInt32 retInit = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                                   responseByte,
                                                                   emptyByteArrayForSend,
                                                                   out dontCare,
                                                                   (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            return retInit;
        }
        #endregion Initialize

        #region ClearTxBuffer
        
        /// <summary>
        /// Clear history of received CAN messages in the UCI.
        /// </summary>
        /// <param name="bus">The CAN bus used (CAN A = 0 / CAN B = 1)</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 ClearTxBuffer(byte bus = 0)
        {
            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanTxClear_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanTxClear_Response;

            // Empty byte array for sending
            byte[] emptyByteArrayForSend = new byte[1];

            // Send history clearing
            byte[] dontCare;
            UInt32 retClear = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                                   responseByte,
                                                                   emptyByteArrayForSend, 
                                                                   out dontCare,
                                                                   (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            return retClear;
        }
        #endregion ClearTxBuffer

        #region ClearRxBuffer
        
        /// <summary>
        /// Clear queue of CAN messages waiting to be read.
        /// </summary>
        /// <param name="bus">The CAN bus used (CAN A = 0 / CAN B = 1)</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 ClearRxBuffer(byte bus = 0)
        {
            FtdiInterface.CommandResponseByte responseByte = FtdiInterface.CommandResponseByte.CmdBusACanRxClear_Response;

            // Clear Rx queue
            if (bus == 0)
            {
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanRxClear_Response;
                // The local queue is cleared before the UCI command, so it ends up empty even when
                // the command fails.
                Messages.Clear();
            }
            else
            {
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanRxClear_Response;
                Messages2.Clear();
            }

            // Empty byte array for sending
            byte[] emptyByteArrayForSend = new byte[1];

            // Clear Rx buffer in the UCI
            byte[] dontCare;
            UInt32 retClear = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                                   responseByte, 
                                                                   emptyByteArrayForSend,
                                                                   out dontCare,
                                                                   (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            return retClear;
        }
        #endregion ClearRxBuffer

        #region GetBusError
        
        /// <summary>
        /// Get if the CAN bus has an error.
        /// PLEASE NOTE that some of those crucial errors might be cleared during initialization CAN (init_can), 
        /// init_can function needs to be called before reading the hardware error register.
        /// </summary>
        /// <param name="Description">Description of the CAN bus Error (empty string if no Error).</param>
        /// <param name="bus">The CAN bus used (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 GetBusError(out string Description, byte bus = 0)
        {
            UInt32 ret = 0;
            string Error = "";
            UInt32 intError = 0;
            // If the request or parsing fails, Description stays "Undefined". It receives the
            // register text only on success.
            Description = "Undefined";

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanTxClrError_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanTxClrError_Response;

            // Empty byte array for sending
            byte[] emptyByteArrayForSend = new byte[1];

            // Read Error register
            byte[] errorResponse;
            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte, 
                                                       emptyByteArrayForSend, 
                                                       out errorResponse,
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                return ret;
            }

            try
            {
                // The first 4 bytes of the reply hold the register value. If reading them throws,
                // the catch returns ERR_INVALID_MSG.
                intError = Helper.GetUInt32(errorResponse, 0);
                // Bits 4–5 hold the fault confinement state (FLTCONF1 and FLTCONF2 in ESR1).
                // Example: 0x20 gives 2, reported as "Bus off"; both 2 and 3 mean bus off here.
                // The default branch cannot be reached with a 2-bit value.
                UInt32 fltConfCanStateValue = (UInt32)(intError & 0x30);
                fltConfCanStateValue = fltConfCanStateValue >> 4;
                // Little check on state of controller
                switch (fltConfCanStateValue)
                {
                    case 0:
                        Error += "Error active";
                        break;
                    case 1:
                        Error += "Error passive";
                        break;
                    case 2:
                    case 3:
                        Error += "Bus off";
                        break;
                    default:
                        break;
                }

                // loop on all register ESR1 bits
                for (int bit = 0; bit < 31; bit++)
                {
                    // The cast to byte is needed because Enum.IsDefined requires a value of the
                    // enum's underlying type; an int would throw ArgumentException. Undefined
                    // positions such as 22–25 and 29 are skipped.
                    if (Enum.IsDefined(typeof(ESR1), (byte)bit))
                    {
                        UInt32 r = (intError >> (bit & 0x1f)) & 0x01;
                        var s = (ESR1)(byte)bit;
                        // The final text is the state line, followed by one "NAME = 0" or "NAME =
                        // 1" line per listed bit.
                        Error = Error + Environment.NewLine + s.ToString() + " = " + r;
                    }
                }
            }
            catch (Exception)
            {
                ErrorDescription = "GetBusError failed, BUS:" + bus + ", because of unexpected return from firmware";
                ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
                return ret;
            }

            Description = Error;
            return 0;
        }
        #endregion GetBusError

        #region ExecuteSpecialSequence
        
        /// <summary>
        /// Execute Special Sequence linked to specific <code>patternIdentifier</code> available in the UCI.
        /// </summary>
        /// <param name="patternIdentifier">Pattern identifier. Each scripts have a distinct pattern number.</param>
        /// <param name="patternParameter">Array of parameters (arguments).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 ExecuteSpecialSequence(UInt16 patternIdentifier, UInt32[] patternParameter)
        {
            UInt32 ret = (int)ErrorType.J2534_Status.STATUS_NOERROR;

            // Parameter block: a 2-byte big-endian identifier, then each parameter as 4 big-endian
            // bytes. Example: identifier 0x0102 with { 0x0A0B0C0D } gives 01 02 0A 0B 0C 0D, i.e.
            // 2 + 4 × 1 = 6 bytes. A null patternParameter throws at .Length, and an empty one
            // sends only the 2 identifier bytes.
            byte[] inputRoutineControlParam = new byte[2 + (patternParameter.Length) * 4];
            Int32 idx = 2;
            inputRoutineControlParam[0] = (byte)((UInt16)patternIdentifier >> 8);
            inputRoutineControlParam[1] = (byte)((UInt16)patternIdentifier & 0xFF);
            for (Int32 parameterIdx = 0; parameterIdx < patternParameter.Length; parameterIdx++)
            {
                inputRoutineControlParam[idx] = (byte)(patternParameter[parameterIdx] >> 24);
                inputRoutineControlParam[idx + 1] = (byte)(patternParameter[parameterIdx] >> 16);
                inputRoutineControlParam[idx + 2] = (byte)(patternParameter[parameterIdx] >> 8);
                inputRoutineControlParam[idx + 3] = (byte)(patternParameter[parameterIdx] & 0xFF);
                idx += 4;
            }

            // The script is uploaded first, then its CSF is uploaded and signature-checked, and
            // only then is the script executed. Each step stops on a nonzero result, so a failed
            // upload never reaches ExecuteScript.
            ret = Scripting.UploadScript(SpecialSequenceScript);
            if (ret != 0)
            {
                return ret;
            }
            ret = Scripting.UploadAndCheckSignature(SpecialSequenceScriptCsf);
            if (ret != 0)
            {
                return ret;
            }
            ErrorType.J2534_Status executionStatus;
            byte[] executionValue;
            ret = Scripting.ExecuteScript(out executionStatus,
                                          out executionValue,
                                          (UInt32)0,
                                          inputRoutineControlParam,
                                          (UInt32)FtdiInterface.Timeout.Timeout_5sec);
            if (ret != 0)
            {
                return ret;
            }

            // A successful exchange can still carry a failing script status. That status becomes
            // the return value.
            if ((UInt32)executionStatus != 0)
            {
                ErrorDescription = "Execute special sequence failed, error: " + executionStatus;
                ret = (UInt32)executionStatus;
            }
            return ret;
        }
        #endregion ExecuteSpecialSequence

        #region SetBaudrate

        #region SetConfiguration
        
        /// <summary>
        /// Set configuration to Baudrate in bits/s, TX Mode, TX Timeout in 100us, Transmit allowed on normal CAN or CAN FD.
        /// </summary>
        /// <param name="MyParameter">CAN parameters available for setting.</param>
        /// <param name="newValue">The new value to give to the parameter.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetConfiguration(Parameter MyParameter, UInt32 newValue, byte bus = 0)
        {
            UInt32 ret = 0;

            List<byte> inputRoutineControlParam = new List<byte>();
            // bytes starts as four zero bytes. Branches that set only bytes[3] send the value in
            // the last byte, with the other three zero.
            byte[] bytes = new byte[4];
            // The request is the 4-byte parameter identifier followed by a 4-byte value.
            inputRoutineControlParam.AddRange(Helper.ValueToByte((UInt32)MyParameter, (Int32)4));

            switch ((uint)MyParameter)
            {
                case (UInt32)Parameter.BAUDRATE:
                    // The BAUDRATE branch replaces bytes with the four register bytes computed for
                    // the wanted rate. A nonzero result returns before anything is sent.
                    ret = ComputeValueToConfig_Prescaler_PropSeg_PSEG1_PSEG2(newValue, out bytes, bus);
                    if (ret != 0)
                    {
                        return ret;
                    }
                    break;
                case (UInt32)Parameter.TX_MODE:
                    // Only 0 (async), 1 (sync) and 2 (script) are accepted. For example, 3 returns
                    // ERR_INVALID_IOCTL_VALUE without contacting the UCI.
                    if (newValue > (UInt32)CAN_TX_MODE.CAN_TX_SCRIPT)
                    {
                        ErrorDescription = "SetConfiguration failed because wrong tx mode value: " + newValue.ToString("x");
                        ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_IOCTL_VALUE;
                        return ret;
                    }
                    bytes[3] = (byte)newValue;
                    break;
                case (UInt32)Parameter.TX_TIMEOUT_100us:
                case (UInt32)Parameter.ALLOW_TX:
                case (UInt32)Parameter.TX_RETRY_AMOUNT:
                case (UInt32)Parameter.TX_RETRY_DELAY_100us:
                    bytes = Helper.ValueToByte(newValue, 4);
                    break;
                case (UInt32)Parameter.BAUDRATE_SLOWPHASE:
                case (UInt32)Parameter.BAUDRATE_FASTPHASE:
                    // The two FD phases are written by SetBaudrate_FD, which sends these parameter
                    // identifiers directly.
                    ErrorDescription = "SetConfiguration failed because Parameter." + MyParameter.ToString() + " is only Baudrate Getter method, please use SetConfiguration(uint slowBaudrate, uint fastBaudrate, byte bus = 0) to set SlowPhase and FastPhase Baudrate.";
                    return (UInt32)ErrorType.J2534_Status.ERR_INVALID_IOCTL_VALUE;
                case (UInt32)Parameter.FD_ISO_SPEC:
                    // Only bit 0 is kept; for example, 3 is sent as 1.
                    bytes[3] = (byte)((UInt32)newValue & 0x01);
                    break;
                default:
                    bytes = Helper.ValueToByte(newValue, 4);
                    ErrorDescription = "SetConfiguration failed because unknown parameter: " + MyParameter.ToString();
                    break;
            }
            inputRoutineControlParam.AddRange(bytes);

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanSetConfiguration_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanSetConfiguration_Response;

            byte[] outData;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         inputRoutineControlParam.ToArray(),
                                                         out outData,
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion SetConfiguration
        
        #region GetConfiguration
        
        /// <summary>
        /// Get current Configuration and return its value for a certain set of parameter (Baudrate, TX Mode, TX Timeout, Tx allowed).
        /// </summary>
        /// <param name="MyParameter">CAN parameters available for reading.</param>
        /// <param name="value">The value of the parameters.</param>
        /// <param name="bus">The CAN bus used (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 GetConfiguration(Parameter MyParameter, out UInt32 value, byte bus = 0)
        {
            UInt32 ret = 0;

            List<byte> inputRoutineControlParam = new List<byte>();
            value = 0;
            UInt32 parameterResponse = 0;
            inputRoutineControlParam.AddRange(Helper.ValueToByte((uint)MyParameter, 4));


            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanGetConfiguration_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanGetConfiguration_Response;                        

            byte[] outData;
            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte, 
                                                       inputRoutineControlParam.ToArray(), 
                                                       out outData, 
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                return ret;
            }

            try
            {
                // In the reply, bytes 0–3 echo the parameter identifier and bytes 4–7 hold the
                // value. An echo that differs from the request returns ERR_INVALID_CHANNEL_ID, and
                // value keeps 0.
                parameterResponse = Helper.GetUInt32(outData, 0);
                if (parameterResponse != (UInt32)MyParameter)
                {
                    ErrorDescription = "GetConfiguration failed because requested " + ((UInt32)MyParameter).ToString("X") + " and got " + parameterResponse.ToString("X");
                    ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_CHANNEL_ID;
                    return ret;
                }

                parameterResponse = Helper.GetUInt32(outData, 4);
                value = parameterResponse;

                switch ((uint)MyParameter)
                {
                    case (UInt32)Parameter.BAUDRATE:
                        // For BAUDRATE the four value bytes are PRESDIV, PROPSEG, PSEG1 and PSEG2
                        // in that order, used as stored with no +1. This matches what
                        // SetCustomBaudrate writes. Example: bytes 0A 07 08 08 give 500000.
                        ret = ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2(outData[4], outData[5], outData[6], outData[7], out value);
                        if (ret != 0)
                        {
                            return ret;
                        }
                        break;
                    case (UInt32)Parameter.BAUDRATE_FASTPHASE:
                    case (UInt32)Parameter.BAUDRATE_SLOWPHASE:
                        ErrorDescription = "GetConfiguration failed because Parameter." + MyParameter.ToString() + " is only Configuration Setter method, please use GetConfiguration(out uint slowBaudrate, out uint fastBaudrate, byte bus = 0) to get SlowPhase and FastPhase Baudrate.";
                        ret = (UInt32)ErrorType.J2534_Status.ERR_NOT_SUPPORTED;
                        return ret;
                    case (UInt32)Parameter.TX_MODE:
                        break;
                    case (UInt32)Parameter.TX_TIMEOUT_100us:
                    case (UInt32)Parameter.ALLOW_TX:
                    case (UInt32)Parameter.FD_ISO_SPEC:
                    case (UInt32)Parameter.TX_RETRY_AMOUNT:
                    case (UInt32)Parameter.TX_RETRY_DELAY_100us:
                        break;
                    default:
                        ErrorDescription = "GetConfiguration failed because unknown parameter.";
                        ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_CHANNEL_ID;
                        break;
                }
            }
            catch (Exception)
            {
                // Any exception while parsing, such as indexing past a short reply, ends here.
                ErrorDescription = "GetConfiguration failed because of unexpected return from firmware";
                ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
            }

            return ret;
        }
        #endregion GetConfiguration

        #region SetCustomBaudrate
        
        /// <summary>
        /// Adjust Baudrate by setting PRESDIV, PROPSEG, PSEG1 and PSEG2.
        /// </summary>
        /// <param name="PRESDIV">PRESDIV Register CAN bus.</param>
        /// <param name="PROPSEG">PROPSEG Register CAN bus.</param>
        /// <param name="PSEG1">PSEG1 Register CAN bus.</param>
        /// <param name="PSEG2">PSEG2 Register CAN bus.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetCustomBaudrate(byte PRESDIV, byte PROPSEG, byte PSEG1, byte PSEG2, byte bus = 0)
        {
            List<byte> inputRoutineControlParam = new List<byte>();
            // This is the same request as SetConfiguration(BAUDRATE), except the four register
            // bytes are given directly instead of being computed. GetConfiguration reads them back
            // in the same order.
            inputRoutineControlParam.AddRange(Helper.ValueToByte((uint)Parameter.BAUDRATE, 4));
            inputRoutineControlParam.Add(PRESDIV);
            inputRoutineControlParam.Add(PROPSEG);
            inputRoutineControlParam.Add(PSEG1);
            inputRoutineControlParam.Add(PSEG2);

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanSetConfiguration_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanSetConfiguration_Response;

            byte[] outData;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte, 
                                                         inputRoutineControlParam.ToArray(), 
                                                         out outData, 
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion SetCustomBaudrate

        #region SetBaudrate
        
        /// <summary>
        /// Set Baudrate, Baudrate that needs to be chosen in the list.
        /// </summary>
        /// <param name="newBaudrate">New baudrate for the CAN bus.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetBaudrate(CanBaudrate.CAN_BAUDRATE newBaudrate, byte bus = 0)
        {
            // The enum value is passed on as the requested rate and converted to register bytes
            // inside SetConfiguration.
            UInt32 parameterValue = (UInt32)newBaudrate;
            return SetConfiguration(Parameter.BAUDRATE, parameterValue, bus);
        }
        #endregion SetBaudrate
        
        #region SetBaudrate_FD
        
        /// <summary>
        /// Set Baudrate, which needs to be chosen in the list.
        /// </summary>
        /// <param name="baudrates">Baudrates unit that  represents baudrates values for the CAN bus in the slow and fast phase.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetBaudrate_FD(CanBaudrate.CAN_BAUDRATE_FD baudrates, byte bus = 0)
        {
            UInt32 ret = 0;
            // These defaults equal the Slow500K_Fast2Mb entry, so a value the switch does not list
            // is sent with those settings.
            UInt32 reg_20 = 0x01000007;
            UInt32 reg_34 = 0x00090005;
            switch (baudrates)
            {
                case CanBaudrate.CAN_BAUDRATE_FD.Slow500K_Fast2Mb:
                    reg_20 = 0x01000007;
                    reg_34 = 0x00090005;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow800K_Fast2Mb:
                    reg_20 = 0x00080005;
                    reg_34 = 0x00090005;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow1Mb_Fast2Mb:
                    reg_20 = 0x00040005;
                    reg_34 = 0x00090005;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow500K_Fast4Mb:
                    reg_20 = 0x01000007;
                    reg_34 = 0x00040002;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow800K_Fast4Mb:
                    reg_20 = 0x00080005;
                    reg_34 = 0x00050002;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow1Mb_Fast4Mb:
                    reg_20 = 0x00040005;
                    reg_34 = 0x00040002;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow500K_Fast5Mb:
                    reg_20 = 0x01010003;
                    reg_34 = 0x00040001;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow800K_Fast5Mb:
                    reg_20 = 0x00080005;
                    reg_34 = 0x00040001;
                    break;
                case CanBaudrate.CAN_BAUDRATE_FD.Slow1Mb_Fast5Mb:
                    reg_20 = 0x00040005;
                    reg_34 = 0x00040001;
                    break;
            }

            List<byte> inputRoutineControlParam = new List<byte>();
            inputRoutineControlParam.AddRange(Helper.ValueToByte((uint)Parameter.BAUDRATE_SLOWPHASE, 4));
            // Each register value is sent big-endian after the 4-byte parameter identifier.
            inputRoutineControlParam.Add((byte)(reg_20 >> 24));
            inputRoutineControlParam.Add((byte)(reg_20 >> 16));
            inputRoutineControlParam.Add((byte)(reg_20 >> 8));
            inputRoutineControlParam.Add((byte)(reg_20 & 0xFF));

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanSetConfiguration_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanSetConfiguration_Response;

            byte[] outData;
            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte,
                                                       inputRoutineControlParam.ToArray(), 
                                                       out outData, 
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                ErrorDescription = "SetBaudrate_FD failed";
                return ret;
            }

            // The fast phase is set by a second, separate request. If it fails, the slow phase set
            // above stays applied.
            inputRoutineControlParam.Clear();
            inputRoutineControlParam.AddRange(Helper.ValueToByte((uint)Parameter.BAUDRATE_FASTPHASE, 4));
            inputRoutineControlParam.Add((byte)(reg_34 >> 24));
            inputRoutineControlParam.Add((byte)(reg_34 >> 16));
            inputRoutineControlParam.Add((byte)(reg_34 >> 8));
            inputRoutineControlParam.Add((byte)(reg_34 & 0xFF));

            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte,
                                                       inputRoutineControlParam.ToArray(),
                                                       out outData, 
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                ErrorDescription = "SetBaudrate_FD failed";
                return ret;
            }
            return 0;
        }
        #endregion SetBaudrate_FD

        #endregion SetBaudrate

        #region GetBaudrate

        #region GetBaudrate
        
        /// <summary>
        /// Get Baudrate.
        /// </summary>
        /// <param name="data_rate">the data rate in bits/s.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 GetBaudrate(out UInt32 data_rate, byte bus = 0)
        {
            UInt32 ret = (UInt32)ErrorType.J2534_Status.STATUS_NOERROR;
            // UInt32.MaxValue is what the caller sees if GetConfiguration fails.
            data_rate = UInt32.MaxValue;
            UInt32 outValue;

            ret = GetConfiguration(Parameter.BAUDRATE, out outValue, bus);

            if (ret != 0)
            {
                return ret;
            }

            data_rate = outValue;

            return (UInt32)ErrorType.J2534_Status.STATUS_NOERROR;
        }
        #endregion GetBaudrate

        #region GetBaudrate_FD
        
        /// <summary>
        /// Get Baudrate.
        /// </summary>
        /// <param name="SlowPhaseBaudrate">Slow Phase Baudrate in bit/s.</param>
        /// <param name="FastPhaseBaudrate">Fast Phase Baudrate in bit/s.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 GetBaudrate_FD(out UInt32 SlowPhaseBaudrate, out UInt32 FastPhaseBaudrate, byte bus = 0)
        {
            UInt32 ret = (UInt32)ErrorType.J2534_Status.STATUS_NOERROR;
            SlowPhaseBaudrate = 0;
            FastPhaseBaudrate = 0;
            byte[] slow_fast_phase_parameters;

            byte propSeg, pSeg1, pSeg2, presDiv;

            List<byte> inputRoutineControlParam = new List<byte>();
            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanGetConfiguration_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanGetConfiguration_Response;

            inputRoutineControlParam.AddRange(Helper.ValueToByte((uint)Parameter.BAUDRATE_SLOWPHASE, 4));

            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte,
                                                       inputRoutineControlParam.ToArray(),
                                                       out slow_fast_phase_parameters, 
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                return ret;
            }

            // The reply starts with the 4-byte parameter identifier, and the register value is the
            // UInt32 at offset 4. The same layout holds for the fast-phase reply below.
            UInt32 intValue = Helper.GetUInt32(slow_fast_phase_parameters, 4);

            // The slow-phase register packs PRESDIV in bits 21–30, PROPSEG in bits 10–15, PSEG1 in
            // bits 5–9 and PSEG2 in bits 0–4. Each field is passed on plus one. Example: fields 9,
            // 6, 7, 7 become 10, 7, 8, 8 and yield 500000 bit/s. The byte casts keep only the low
            // 8 bits of each field.
            presDiv = (byte)((intValue & 0x7FE00000) >> 21);
            propSeg = (byte)((intValue >> 10) & 0x3f);
            pSeg1 = (byte)((intValue >> 5) & 0x1f);
            pSeg2 = (byte)(intValue & 0x1f);
            ret = ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2((byte)(presDiv + 0x01), (byte)(propSeg + 0x01), (byte)(pSeg1 + 0x01), (byte)(pSeg2 + 0x01), out SlowPhaseBaudrate);
            if (ret != 0)
            {
                return ret;
            }

            inputRoutineControlParam.Clear();
            inputRoutineControlParam.AddRange(Helper.ValueToByte((uint)Parameter.BAUDRATE_FASTPHASE, 4));

            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte, 
                                                       inputRoutineControlParam.ToArray(), 
                                                       out slow_fast_phase_parameters,
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                return ret;
            }

            UInt32 intValue2 = Helper.GetUInt32(slow_fast_phase_parameters, 4);

            // The fast-phase register is decoded with its own layout, separate from the slow
            // phase. PSEG1 and PSEG2 are 3-bit fields, and PROPSEG is passed on as read, while
            // PRESDIV, PSEG1 and PSEG2 get +1. Changing one phase's decoding does not carry over
            // to the other.
            presDiv = (byte)((intValue2 & 0x7FE00000) >> 20);
            propSeg = (byte)((intValue2 >> 10) & 0x3f);
            pSeg1 = (byte)((intValue2 >> 5) & 0x07);
            pSeg2 = (byte)(intValue2 & 0x07);

            ret = ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2((byte)(presDiv + 0x01), propSeg, (byte)(pSeg1 + 0x01), (byte)(pSeg2 + 0x01), out FastPhaseBaudrate);

            if (ret != 0)
            {
                return ret;
            }

            return (UInt32)ErrorType.J2534_Status.STATUS_NOERROR;
        }
        #endregion GetBaudrate_FD

        #endregion GetBaudrate

        #region TX Mode and Receive Mode

        #region SetTxMode
        
        /// <summary>
        /// Set configuration for TX Mode (sync, async, scheduled).
        /// </summary>
        /// <param name="newMode">The new mode related to the TX mode selected.</param>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetTxMode(CAN_TX_MODE newMode, byte bus = 0)
        {
            // Values above CAN_TX_SCRIPT are refused by SetConfiguration with
            // ERR_INVALID_IOCTL_VALUE.
            return SetConfiguration(Parameter.TX_MODE, (UInt32)newMode, bus);
        }
        #endregion SetTxMode
        
        #region SetNormalSendFrameType
        
        /// <summary>
        /// Set whether different DLC.
        /// </summary>
        /// <param name="frameType">FrameType unit to select.</param>
        public static void SetNormalSendFrameType(FrameType frameType)
        {
            // This field is static and shared by both buses. It affects every later SendMessage
            // and SendMessages call until changed.
            NormalSendFrameType = frameType;
        }
        #endregion SetNormalSendFrameType

        #endregion TX Mode and Receive Mode

        #region Filters

        #region SetFiltersBlockAll

        /// <summary>
        /// Reset all filters, blocking all messages.
        /// </summary>
        /// <param name="bus">CAN Bus concerned.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetFiltersBlockAll(byte bus = 0)
        {
            byte[] payload = new byte[1];
            // This is the same command as SetFiltersAcceptAll. The single payload byte selects the
            // mode: 1 here, 0 there.
            payload[0] = 1;
            byte[] emptyArray = payload;

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusASetHwFilterList_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBSetHwFilterList_Response;
            byte[] outData;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         emptyArray,
                                                         out outData,
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion SetFiltersBlockAll

        #region SetFiltersAcceptAll

        /// <summary>
        /// Reset all filters, accepting all messages.
        /// </summary>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetFiltersAcceptAll(byte bus = 0)
        {
            // A single zero byte selects the accept-all form of the filter-list command, whereas
            // SetFiltersBlockAll sends 1.
            byte[] emptyArray = new byte[1];

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusASetHwFilterList_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBSetHwFilterList_Response;
            byte[] outData;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         emptyArray, 
                                                         out outData, 
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion SetFiltersAcceptAll

        #region SetHwFilter

        /// <summary>
        /// Set new Hardware filter, value of the pattern at the identifier and identifier mask.
        /// </summary>
        /// <param name="Pattern">Pattern used to check.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <param name="Mask">Mask used to check.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SetHwFilter(UInt32 Pattern, byte bus = 0, UInt32 Mask = 0xffffffff)
        {
            return ConfigureFilter(Mask, Pattern, false, bus);
        }
        #endregion SetHwFilter

        #region ConfigureFilter
        
        /// <summary>
        /// Set new filter, value of the pattern at the identifier and identifier mask.
        /// </summary>
        /// <param name="Mask">Mask used to check.</param>
        /// <param name="Pattern">Pattern used to check.</param>
        /// <param name="softwareFilter">True for a software filter, false for a hardware filter.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        static UInt32 ConfigureFilter(UInt32 Mask, UInt32 Pattern, bool softwareFilter = false, byte bus = 0)
        {
            // The request is 9 bytes: the mask big-endian in bytes 0–3, the pattern in bytes 4–7,
            // and byte 8 set to 1 for a software filter or 0 for a hardware filter. Example: mask
            // 0x7FF, pattern 0x123, hardware gives 00 00 07 FF 00 00 01 23 00.
            byte[] arrayBytes = new byte[9];
            arrayBytes[0] = (byte)(Mask >> 24);
            arrayBytes[1] = (byte)(Mask >> 16);
            arrayBytes[2] = (byte)(Mask >> 8);
            arrayBytes[3] = (byte)(Mask);
            arrayBytes[4] = (byte)(Pattern >> 24);
            arrayBytes[5] = (byte)(Pattern >> 16);
            arrayBytes[6] = (byte)(Pattern >> 8);
            arrayBytes[7] = (byte)(Pattern);
            arrayBytes[8] = (byte)(softwareFilter ? 0x01 : 0x00);

            // Hardware and software filters both go through the SetHwFilter command; only byte 8
            // tells them apart.
            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusASetHwFilter_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBSetHwFilter_Response;
            byte[] outData;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         arrayBytes, 
                                                         out outData, 
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion ConfigureFilter

        #region AddSwFilter
        
        /// <summary>
        /// Add new Software filter, value of the pattern at the identifier and identifier mask.
        /// </summary>
        /// <param name="Mask">Mask used to check.</param>
        /// <param name="Pattern">Pattern used to check.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 AddSwFilter(UInt32 Mask, UInt32 Pattern, byte bus = 0)
        {
            return ConfigureFilter(Mask, Pattern, true, bus);
        }
        #endregion AddSwFilter
        #endregion Filters

        #region SendMessage
        
        /// <summary>
        /// Send one CAN messages on network.
        /// </summary>
        /// <param name="canMessage">CAN Message to be sent.</param>
        /// <param name="timeout">Timeout value for CAN messages sent (in ms).</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SendMessage(CanMessage canMessage, UInt32 timeout = 5000, byte bus = 0)
        {
            // Wrapping the message in a one-element array reuses the multi-message path. The frame
            // type is whatever SetNormalSendFrameType last set, and the interframe delay is fixed
            // at 5 (0.5 ms).
            CanMessage[] tempCanMessage = new CanMessage[1];
            tempCanMessage[0] = canMessage;

            byte[] dontCare;
            return send_and_wait_messages(tempCanMessage, false // expectReply
                                          , out dontCare, timeout, bus, (byte)5, NormalSendFrameType);
        }
        #endregion SendMessage

        #region SendMessages
        
        /// <summary>
        /// Send multiple CAN messages on the same Tx ID to the network.
        /// </summary>
        /// <param name="canMessages">Array of CAN messages to pe sent. All arrays should have the same CAN identifier.</param>
        /// <param name="timeout">Timeout value for CAN messages sent (in ms).</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <param name="interframeTiming_100uS">Delay in between messages sent on the bus.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 SendMessages(CanMessage[] canMessages, UInt32 timeout = 5000, byte bus = 0, byte interframeTiming_100uS = 5)
        {
            byte[] dontCare;
            // With the default DiffId_DiffDlc, each message sends its own identifier. After
            // SetNormalSendFrameType selects a SameId type, only the first identifier goes on the
            // wire.
            return send_and_wait_messages(canMessages, // array to send
                                          false,  // expectReply
                                          out dontCare, timeout, bus, interframeTiming_100uS, NormalSendFrameType);
        }
        #endregion SendMessages

        #region send_and_wait_messages
        
        /// <summary>
        /// Generic function allowing user to send and wait for response from the network.
        /// </summary>
        /// <param name="canMessages">Array of CAN messages to pe sent.</param>
        /// <param name="expectReply">True if a Reply is awaited from the network, false otherwise.</param>
        /// <param name="messagesReceivedCount">Raw response data returned by the UCI.</param>
        /// <param name="timeout">Timeout for Tx and Rx.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <param name="interframeTiming_100uS">Delay to wait before sending next message in the array of CAN messages.</param>
        /// <param name="customFrameType">CAN protocol type CAN CC or CAN FD.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        static UInt32 send_and_wait_messages(CanMessage[] canMessages, bool expectReply, out byte[] messagesReceivedCount, UInt32 timeout, byte bus, byte interframeTiming_100uS, FrameType customFrameType)
        {
            UInt32 ret = 0;
            List<byte> input = new List<byte>();
            byte sending_flags = 0x00;
            messagesReceivedCount = new byte[0];
            // 0x80 applies only when customFrameType is none of the three named values, such as an
            // int cast to FrameType. Each named type has its own ceiling of 0xC1, 0xC2 or 0xC3
            // messages.
            UInt32 max_message_number = 0x80;
            switch (customFrameType)
            {
                case FrameType.DiffId_DiffDlc:
                    max_message_number = 0xc1;
                    break;
                case FrameType.SameId_DiffFdDlc:
                    max_message_number = 0xc2; 
                    break;
                case FrameType.SameId_SameFdDlc:
                    max_message_number = 0xc3; 
                    break;
            }
            // check if we did not break the protocol
            if (canMessages.Length > max_message_number)
            {
                ret = (UInt32)ErrorType.J2534_Status.ERR_BUFFER_OVERFLOW;
                ErrorDescription = "send_and_wait_messages failed because Max Multiframe amount too high: "
                               + max_message_number + " for " + customFrameType.ToString() + " frame type";
                return ret;
            }

            // expect to exit only on Rx msg
            if (expectReply == true)
                sending_flags = (byte)(sending_flags | 0x80); // Require Expected Reply

            // Bits 0–1 of the flags byte carry the FrameType value (0–2), and bit 7 asks the UCI
            // to wait for a reply. Example: SameId_DiffFdDlc with expectReply gives 0x80 | 0x01 =
            // 0x81.
            sending_flags |= (byte)((byte)customFrameType & 0x03); // Send DiffId_DiffDlc, SameId_DiffFdDlc, SameId_SameFdDlc

            // Request layout: interframe delay in 100 µs units, flags, a 16-bit big-endian message
            // count, then the serialized messages. Example: 3 messages with delay 5 start 05,
            // flags, 00 03.
            input.Add(interframeTiming_100uS); // interframe timing
            input.Add(sending_flags); // TX flags
            input.Add((byte)(canMessages.Length >> 8));
            input.Add((byte)(canMessages.Length));
            ret = serializeHeaderAndpayloads(canMessages, input, customFrameType);
            if (ret != 0)
            {
                return ret;
            }

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdCanSend_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdCan2Send_Response;

            // The raw reply bytes go back through messagesReceivedCount. timeout is the limit
            // handed to SendAndWaitResponse for this single exchange.
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                        responseByte,
                                                         input.ToArray(),
                                                         out messagesReceivedCount, 
                                                         timeout);
        }
        #endregion send_and_wait_messages

        #region LoadMessages
        
        /// <summary>
        /// Load multiple messages on the UCI buffer and hardware buffer.
        /// User can either schedule the sending or make it sent immediately.
        /// </summary>
        /// <param name="canMessages">Array of CAN messages to pe sent and loaded to the UCI.</param>
        /// <param name="timeout">Timeout value for CAN messages sent (in ms).</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <param name="interframeTiming_100uS">Delay in between messages sent on the bus.</param>
        /// <param name="immediateSend">True if message should be sent immediately, False otherwise only load (CAN messages buffered).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 LoadMessages(CanMessage[] canMessages, UInt32 timeout = 5000, byte bus = 0, byte interframeTiming_100uS = 5, bool immediateSend = false)
        {
            List<byte> inputMessages = new List<byte>();
            byte sendingFlags = 0x00;
            byte[] outData;
            UInt32 ret = 0;

            // Bit 7 of the flags asks the UCI to send at once. When it is clear, the messages are
            // only loaded.
            sendingFlags |= (byte)(immediateSend ? 0x80 : 0x00);

            // check if we did not break the protocol
            if (canMessages.Length > 0x80)
            {
                // The limit is 0x80 (128) messages. The count is sent as a high byte of 0 plus
                // (byte)Length, and 128 still fits in that byte.
                ret = (UInt32)ErrorType.J2534_Status.ERR_BUFFER_OVERFLOW;
                ErrorDescription = "LoadMessages failed because canMessages.Length too high";
                return ret;
            }

            inputMessages.Add(interframeTiming_100uS);
            inputMessages.Add(sendingFlags);
            inputMessages.Add(0);
            inputMessages.Add(((byte)(canMessages.Length)));

            // Encode on UCI message sent with all messages to load
            for (int i = 0; i != canMessages.Length; i++)
            {
                // Unlike send_and_wait_messages, every message here carries its full header
                // (identifier, length/FD byte, payload) regardless of frame type.
                inputMessages.AddRange(Helper.ValueToByte(canMessages[i].Identifier, (Int32)4));
                inputMessages.Add((byte)((Int32)(canMessages[i].Payload.Length) | (canMessages[i].IsFD == true ? (Int32)0x80 : (Int32)0x00)));
                // This is checked after the length byte is added, but the error returns before
                // anything is sent.
                if (canMessages[i].Payload.Length > 64)
                {
                    ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
                    ErrorDescription = "LoadMessages failed because canMessages Payload.Length (" + canMessages[i].Payload.Length + ") too high";
                    return ret;
                }

                inputMessages.AddRange(canMessages[i].Payload);
            }

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanLoadPrtcData_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanLoadPrtcData_Response;           

            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         inputMessages.ToArray(), 
                                                         out outData, 
                                                         timeout);
        }
        #endregion LoadMessages

        #region ReadMessageNoTimeout
        
        /// <summary>
        /// Read the next CAN message once it has been received, avoid multiple Rx requests,  
        /// and avoid losing one of the CAN messages in case multiple CAN messages were received by the UCI.
        /// </summary>
        /// <param name="canMessage">CAN message to receive from the bus.</param>
        /// <param name="timeout">Timeout value for CAN messages sent (in ms).</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 ReadMessageNoTimeout(out CanMessage canMessage, UInt32 timeout = 5000, byte bus = 0)
        {
            UInt32 ret = (int)ErrorType.J2534_Status.STATUS_NOERROR;
            canMessage = new CanMessage();
            Queue<CanMessage> myQueue = bus == 0 ? Messages : Messages2;

            // The UCI is asked only when the local queue is empty. One reply can carry several
            // messages. All of them are queued and handed out one per call, so none are dropped
            // between requests.
            if (myQueue.Count == 0)
            {
                FtdiInterface.CommandResponseByte responseByte;
                if (bus == 0)
                    responseByte = FtdiInterface.CommandResponseByte.CmdCanPrtcDataReq_Response;
                else
                    responseByte = FtdiInterface.CommandResponseByte.CmdCan2PrtcDataReq_Response;

                byte[] responseParam;
                ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte,
                                                       new byte[1], 
                                                       out responseParam, 
                                                       timeout);
                if (ret != 0)
                {
                    return ret;
                }

                try
                {
                    UInt32 idx = 0;
                    // Reply layout: a 16-bit frame type (only bits 0–1 are used), a 16-bit message
                    // count, then messages encoded as in serializeHeaderAndpayloads.
                    UInt16 frameType = Helper.GetUInt16_UpdateIdx(responseParam, ref idx);
                    UInt32 numberOfMessage = Helper.GetUInt16_UpdateIdx(responseParam, ref idx);

                    CAN.FrameType customFrameType = (CAN.FrameType)(frameType & 0x03);

                    // deserialize
                    CanMessage[] receivedMessages;
                    // The whole array is built before anything is enqueued, so a malformed reply
                    // leaves the queue unchanged.
                    deserializeHeaderAndPayloads(responseParam, numberOfMessage, out receivedMessages, customFrameType);
                    // enqueue
                    foreach (CanMessage canMessageReceived in receivedMessages)
                    {
                        myQueue.Enqueue(canMessageReceived);
                    }
                }
                catch (Exception)
                {
                    ErrorDescription = "ReadMessageNoTimeout failed because of unexpected return from firmware";
                    return (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
                }

            }
            // This is also reached when the UCI replied with zero messages. That case returns
            // ERR_BUFFER_EMPTY, which ReadMessage treats as a reason to poll again.
            if (myQueue.Count > 0)
            {
                canMessage = myQueue.Dequeue();
                return 0;
            }
            ret = (UInt32)ErrorType.J2534_Status.ERR_BUFFER_EMPTY;
            ErrorDescription = "ReadMessageNoTimeout failed because Rx timeout";
            canMessage = new CanMessage();
            return ret;
        }
        #endregion ReadMessageNoTimeout

        #region ReadMessage
        
        /// <summary>
        /// Read CAN messages with a timeout - if none is received within the timeout, method will be exited (including error code).
        /// </summary>
        /// <param name="canMessage">CAN message to receive from the bus.</param>
        /// <param name="timeout">Timeout value for CAN messages sent (in ms).</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise (including TIMEOUT).</returns>
        public static UInt32 ReadMessage(out CanMessage canMessage, UInt32 timeout = 5000, byte bus = 0)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Restart();
            UInt32 ret = 0;
            do
            {
                // Only ERR_BUFFER_EMPTY repeats the poll; success or any other error leaves at
                // once. The stopwatch is checked after each poll, so at least one poll always
                // runs, even with a timeout of 0.
                ret = ReadMessageNoTimeout(out canMessage, timeout, bus);
            } while (ret == (UInt32)ErrorType.J2534_Status.ERR_BUFFER_EMPTY && stopWatch.ElapsedMilliseconds < timeout);
            return ret;
        }
        #endregion ReadMessage

        #region AbortTx

        /// <summary>
        /// Abort message transmission on a particular MB (avoid blocking the UCI Tx MB indefinitively).
        /// </summary>
        /// <param name="target_MB">Message Buffer on which Tx need to be aborted.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 AbortTx(UCI_CAN_MB target_MB, byte bus)
        {
            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanTxAbort_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanTxAbort_Response;

            // The request code is passed as the first argument. The payload is the single MB
            // number; for example, RAW_CAN_TX_MB is sent as 0x07.
            Int32 length = (byte)FtdiInterface.CommandRequestByte.CommandCode_Request;

            FtdiInterface.CommandResponseByte cmdResp = responseByte;

            byte[] founctionParam = new byte[] 
            { 
                (byte)target_MB,
            };

            byte[] outData;
            return FtdiInterface.SendAndWaitResponse(length, cmdResp, founctionParam, out outData, (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion AbortTx
        
        #region WaitAndCheckRx_Set

        /// <summary>
        /// Wait for up to a timeout for the reception of a CAN Message specified by the pattern, to avoid polling the UCI for Rx.
        /// </summary>
        /// <param name="pattern">Byte pattern expected in the received message.</param>
        /// <param name="mask">Mask bits checked in the received message (filtering).</param>
        /// <param name="judgement">Checking if Byte is Matching with Byte Mask or Not Matching with Byte Mask.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <param name="waitTimeout_ms">Timeout in ms.</param>
        /// <param name="frameType">CAN frame type used (CAN CC or CAN FD).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 WaitAndCheckRx_Set(byte[] pattern, byte[] mask, WaitAndCheckRxJudgement judgement = WaitAndCheckRxJudgement.MATCH_IS_NOK, byte bus = 0, UInt32 waitTimeout_ms = 50, FrameType frameType = FrameType.SameId_SameFdDlc)
        {
            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanRxWaitAndChkScript_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanRxWaitAndChkScript_Response;

            List<byte> inputRoutineControlParam = new List<byte>();
            byte[] draft = new byte[64];
            byte[] maskDraft = new byte[64];

            // The frame type is kept in a static field before the length checks. It applies to
            // every later WaitAndCheckRx_SendAndReceive call on both buses, even if this call
            // returns an error.
            WaitSendAndRxFrameType = frameType;
            if (pattern.Length > 64) // not greater than max byte count
            {
                ErrorDescription = "WaitAndCheckRx_Set - Given pattern length should be <= 64 !";
                return (UInt32)ErrorType.J2534_Status.ERR_BUFFER_OVERFLOW;
            }
            if (mask.Length > 64) // not greater than max byte count
            {
                ErrorDescription = "WaitAndCheckRx_Set - Given mask length should be <= 64 !";
                return (UInt32)ErrorType.J2534_Status.ERR_BUFFER_OVERFLOW;
            }

            // padding with 0 to reach max length
            for (UInt32 i = 0; i < pattern.Length; i = i + 1)
            {
                draft[i] = pattern[i];
            }
            for (UInt32 i = 0; i < mask.Length; i = i + 1)
            {
                maskDraft[i] = mask[i];
            }

            // Request layout (134 bytes): a fixed 1, the judgement byte, a 4-byte timeout in ms,
            // 64 pattern bytes, then 64 mask bytes.
            inputRoutineControlParam.Add(1);
            inputRoutineControlParam.Add((byte)judgement);
            inputRoutineControlParam.AddRange(Helper.ValueToByte(waitTimeout_ms, (Int32)4));
            inputRoutineControlParam.AddRange(draft);
            inputRoutineControlParam.AddRange(maskDraft);

            byte[] ret;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         inputRoutineControlParam.ToArray(), 
                                                         out ret,
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion WaitAndCheckRx_Set

        #region WaitAndCheckRx_SendAndReceive
        
        /// <summary>
        /// Generic function allowing user to send and wait for response from the network.
        /// </summary>
        /// <param name="allTx">Tx CAN messages all addressed with the same CAN identifier .</param>
        /// <param name="allRx">Rx CAN messages emanating from the bus.</param>
        /// <param name="txCount">Total amount of CAN messages available on the bus (available for reading).</param>
        /// <param name="canBus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <param name="timeout_ms">Timeout for Tx and Rx.</param>
        /// <param name="delayBeforeTx_100us">Delay to wait before sending next message in the array of CAN messages.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 WaitAndCheckRx_SendAndReceive(CanMessage[] allTx, out CanMessage[] allRx, out UInt32 txCount, byte canBus = 0, UInt32 timeout_ms = 10000, byte delayBeforeTx_100us = 0)
        {
            UInt32 ret = 0;
            UInt32 idx = 0;
            allRx = new CanMessage[0];
            txCount = 0;

            byte[] outData;
            // The frame type comes from the static field set by WaitAndCheckRx_Set
            // (SameId_SameFdDlc until it is first called), not from NormalSendFrameType. Passing
            // expectReply as true sets bit 7 of the flags.
            ret = send_and_wait_messages(allTx // Tx: at least 1 message.
            , true // isExpectedReply
            , out outData, timeout_ms, canBus, delayBeforeTx_100us, WaitSendAndRxFrameType);
            if (ret != 0)
            {
                return ret;
            }

            // A reply of fewer than 4 bytes cannot hold the two count fields. It is treated as
            // success, with allRx empty and txCount 0.
            if (outData == null || outData.Length < 4)
                return ret; // No Rx expected ? OK
            try
            {
                // Reply layout: a 16-bit count of Tx messages, a 16-bit count of Rx messages, then
                // the Rx messages. They are decoded with the same frame type used for sending.
                txCount = Helper.GetUInt16_UpdateIdx(outData, ref idx);
                UInt32 numberOfMessage = Helper.GetUInt16_UpdateIdx(outData, ref idx);
                deserializeHeaderAndPayloads(outData, numberOfMessage, out allRx, WaitSendAndRxFrameType);
            }
            catch
            {
                // The getter returns text that already carries the "CAN - " prefix, and the setter
                // adds another one. The stored text keeps the earlier error and gains this line
                // after a newline.
                ErrorDescription += Environment.NewLine + "WaitAndCheckRx_SendAndReceive failed because of unexpected return from firmware";
                ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
            }
            return ret;
        }
        #endregion WaitAndCheckRx_SendAndReceive

        #region StartPeriodicMessage
        
        /// <summary>
        /// Start sending a periodic message.
        /// </summary>
        /// <param name="canMessage">CAN message to be cycled on the bus.</param>
        /// <param name="period_100us">Delay in between messages sent on the bus.</param>
        /// <param name="messageIdentifier">Identifier of the periodic message.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>        
        public static UInt32 StartPeriodicMessage(CanMessage canMessage, UInt32 period_100us, out UInt32 messageIdentifier)
        {
            // This overload targets bus 0 (CAN A).
            return StartPeriodicMessage(canMessage, period_100us, out messageIdentifier, 0);
        }

        /// <summary>
        /// Start sending a periodic message.
        /// </summary>
        /// <param name="canMessage">CAN message to be cycled on the bus.</param>
        /// <param name="period_100us">Delay in between messages sent on the bus.</param>
        /// <param name="messageIdentifier">Identifier of the periodic message.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 StartPeriodicMessage(CanMessage canMessage, UInt32 period_100us, out UInt32 messageIdentifier, byte bus)
        {
            UInt32 ret = 0;

            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanTxPeriodicMsgStart_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanTxPeriodicMsgStart_Response;
            // Request layout: a flags byte (payload length, with bit 7 for CAN FD), the identifier
            // at offset 1, the period in 100 µs units at offset 5, and the payload from offset 9.
            // An 8-byte classic message gives 17 bytes with flags 0x08. A period of 1000 means 100
            // ms.
            byte[] understood = new byte[9 + canMessage.Payload.Length];
            byte flags = (byte)(canMessage.Payload.Length | (canMessage.IsFD == true ? 0x80 : 0x00));

            // The caller sees 0xFF if the request fails or the reply is too short.
            messageIdentifier = 0xFF;
            understood[0] = flags;
            Helper.AppendUint32ToByteArray(ref understood, 1, canMessage.Identifier);
            Helper.AppendUint32ToByteArray(ref understood, 5, period_100us);

            Array.Copy(canMessage.Payload, 0, understood, 9, canMessage.Payload.Length);

            byte[] result;
            ret = FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                       responseByte,
                                                       understood, 
                                                       out result, 
                                                       (UInt32)FtdiInterface.Timeout.Timeout_1sec);
            if (ret != 0)
            {
                return ret;
            }
            try
            {
                // The periodic message ID is the fourth reply byte. A reply under 4 bytes throws
                // IndexOutOfRangeException, which becomes ERR_INVALID_MSG.
                messageIdentifier = result[3];
            }
            catch
            {
                ErrorDescription = "StartPeriodicMessage failed";
                ret = (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
            }
            return ret;
        }
        #endregion StartPeriodicMessage
        
        #region StopPeriodicMessage
        
        /// <summary>
        /// Stop sending a periodic message.
        /// </summary>
        /// <param name="CAN_periodic_message_ID">Periodic message ID to be stopped.</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 StopPeriodicMessage(UInt32 CAN_periodic_message_ID)
        {
            // This overload targets bus 0 (CAN A).
            return StopPeriodicMessage(CAN_periodic_message_ID, 0);
        }

        /// <summary>
        /// Stop sending a periodic message.
        /// </summary>
        /// <param name="CAN_periodic_message_ID">Periodic message ID to be stopped.</param>
        /// <param name="bus">CAN Bus concerned (CAN A = 0 / CAN B = 1).</param>
        /// <returns>Returns 0 if succeeded, positive integer otherwise.</returns>
        public static UInt32 StopPeriodicMessage(UInt32 CAN_periodic_message_ID, byte bus)
        {
            FtdiInterface.CommandResponseByte responseByte;
            if (bus == 0)
                responseByte = FtdiInterface.CommandResponseByte.CmdBusACanTxPeriodicMsgStop_Response;
            else
                responseByte = FtdiInterface.CommandResponseByte.CmdBusBCanTxPeriodicMsgStop_Response;

            // Only the low byte of the ID is sent, in the last of four bytes; for example, 0x105
            // is sent as 00 00 00 05. StartPeriodicMessage also hands out single-byte IDs.
            byte[] request = new byte[4];
            request[0] = 0x00;
            request[1] = 0x00;
            request[2] = 0x00;
            request[3] = (byte)CAN_periodic_message_ID;

            byte[] outResult;
            return FtdiInterface.SendAndWaitResponse((byte)FtdiInterface.CommandRequestByte.CommandCode_Request,
                                                         responseByte,
                                                         request, 
                                                         out outResult, 
                                                         (UInt32)FtdiInterface.Timeout.Timeout_1sec);
        }
        #endregion StopPeriodicMessage

        #endregion Public Methods

        #region Private Methods

        #region ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2
        
        /// <summary>
        /// Convert PRESDIV, PropSeg etc to a baudrate according to our CAN documentation.
        /// </summary>
        /// <param name="PRESDIV">PRESDIV value.</param>
        /// <param name="PropSeg">PropSeg value.</param>
        /// <param name="PSEG1">PSEG1 value.</param>
        /// <param name="PSEG2">PSEG2 value.</param>
        /// <param name="outValue">Bitrate bit/s.</param>
        /// <returns>Returns 0 if succeeded, non-zero otherwise.</returns>
        private static UInt32 ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2(byte PRESDIV, byte PropSeg, byte PSEG1, byte PSEG2, out UInt32 outValue)
        {
            try
            {
                double fSystem = 120000000;
                // The inner division is integer arithmetic (int divided by byte), so fCanClk
                // equals PRESDIV exactly only when PRESDIV divides 120000000. A PRESDIV of zero
                // throws DivideByZeroException here. The catch turns that into ERR_FAILED, with
                // outValue set to UInt32.MaxValue.
                double fCanClk = fSystem / (120000000 / PRESDIV);      
                // Bitrate = 120 MHz / (PRESDIV × (PropSeg + PSEG1 + PSEG2 + 1)), truncated by the
                // cast. Example: PRESDIV 10, PropSeg 7, PSEG1 8, PSEG2 8 gives 120000000 / (10 ×
                // 24) = 500000 bit/s. The callers decide whether register fields get +1 before
                // they arrive here.
                outValue = (UInt32)(fSystem / (fCanClk * ((UInt32)PropSeg + (UInt32)PSEG1 + (UInt32)PSEG2 + 1)));
            }
            catch
            {
                outValue = UInt32.MaxValue;
                ErrorDescription = "ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2 failed";
                return (UInt32)ErrorType.J2534_Status.ERR_FAILED;
            }
            return (UInt32)ErrorType.J2534_Status.STATUS_NOERROR;
        }
        #endregion ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2

        #region serializeHeaderAndpayloads
        
        /// <summary>
        /// Format CAN Messages into a CAN packet.
        /// </summary>
        /// <param name="canMessages">Array of CAN messages to pe sent.</param>
        /// <param name="inputMessages">CAN messages to be sent.</param>
        /// <param name="frameType">CAN Data Frame Type.</param>
        /// <returns>Returns 0 if succeeded, positive integer in case of error.</returns>
        static UInt32 serializeHeaderAndpayloads(CanMessage[] canMessages, List<byte> inputMessages, FrameType frameType)
        {
            // The first message always carries the full header: a 4-byte identifier, a length byte
            // with bit 7 set for CAN FD, then the payload. Later messages depend on frameType. The
            // identifier is repeated only for DiffId_DiffDlc, and the length byte is left out only
            // for SameId_SameFdDlc.
            inputMessages.AddRange(Helper.ValueToByte(canMessages[0].Identifier, (Int32)4));
            // Payloads are limited to 64 bytes, so the length fits in bits 0–6 and bit 7 stays
            // free for the FD flag. Example: a 12-byte FD payload gives 0x0C | 0x80 = 0x8C.
            int ret = canMessages[0].IsFD == true ? 0x80 : 0x00;
            inputMessages.Add((byte)((Int32)(canMessages[0].Payload.Length) | ret));
            // The length byte is added before this check. On error the caller returns without
            // sending, so the partly filled list is never transmitted.
            if (canMessages[0].Payload.Length > 64)
            {
                ErrorDescription = "serializeHeaderAndpayloads failed because canMessages Payload.Length (" + canMessages[0].Payload.Length + ") too high";
                return (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
            }
            inputMessages.AddRange(canMessages[0].Payload);

            // Byte counts for two 8-byte classic messages: DiffId_DiffDlc gives 4+1+8+4+1+8 = 26,
            // SameId_DiffFdDlc gives 4+1+8+1+8 = 22, and SameId_SameFdDlc gives 4+1+8+8 = 21. With
            // SameId_SameFdDlc the receiving side reuses the first message's length and FD flag,
            // so later messages must match them.
            for (int i = 1; i < canMessages.Length; i++)
            {
                if (frameType == FrameType.DiffId_DiffDlc)
                {
                    inputMessages.AddRange(Helper.ValueToByte(canMessages[i].Identifier, (Int32)4));
                }

                if (frameType != FrameType.SameId_SameFdDlc)
                {
                    ret = canMessages[i].IsFD == true ? 0x80 : 0x00;
                    inputMessages.Add((byte)((Int32)(canMessages[i].Payload.Length) | ret));
                }
                if (canMessages[i].Payload.Length > 64)
                {
                    ErrorDescription = "serializeHeaderAndpayloads failed because canMessages Payload.Length (" + canMessages[i].Payload.Length + ") too high";
                    return (UInt32)ErrorType.J2534_Status.ERR_INVALID_MSG;
                }
                inputMessages.AddRange(canMessages[i].Payload);
            }
            return 0;
        }
        #endregion serializeHeaderAndpayloads

        #region deserializeHeaderAndPayloads
        
        /// <summary>
        /// Extract all messages from the CAN frame.
        /// </summary>
        /// <param name="inputMessages">CAN messages to be Deserialized.</param>
        /// <param name="messageCount">Amoun of CAN messages in Frame.</param>
        /// <param name="canMessages">Array of CAN messages extracted.</param>
        /// <param name="frameType">CAN Data Frame Type.</param>
        static void deserializeHeaderAndPayloads(byte[] inputMessages, UInt32 messageCount, out CanMessage[] canMessages, FrameType frameType)
        {
            // Parsing starts at offset 4 because the first four bytes are two 16-bit fields (frame
            // type or Tx count, then message count). The caller has already read them.
            const UInt32 firstMessageIdx = 4;
            byte lenAndFlags, len;
            UInt32 idx = firstMessageIdx;
            canMessages = new CanMessage[0];

            // A count of zero returns an empty array, not null, and leaves inputMessages unread
            // past the count fields.
            if (messageCount == 0)
            {
                return; // Nothing to do
            }

            canMessages = new CanMessage[messageCount];
            CanMessage canMessageOut = new CanMessage();

            canMessageOut.Identifier = Helper.GetUInt32_UpdateIdx(inputMessages, ref idx);
            // This mirrors serializeHeaderAndpayloads. The low 7 bits give the payload length
            // (0–127) and bit 7 gives the FD flag; for example, 0x88 is an 8-byte CAN FD frame.
            lenAndFlags = inputMessages[idx++];
            canMessageOut.IsFD = ((lenAndFlags & 0x80) == 0x80) ? true : false;
            len = (byte)((int)lenAndFlags & 0x7F);
            canMessageOut.Payload = new byte[len];

            // A reply shorter than its headers claim makes Array.Copy or the indexer throw. Both
            // callers catch this and return ERR_INVALID_MSG.
            Array.Copy(inputMessages, idx, canMessageOut.Payload, 0, canMessageOut.Payload.Length);
            idx += len;

            canMessages[0] = canMessageOut;
            for (UInt32 i = 1; i < messageCount; i++)
            {
                canMessageOut = new CanMessage();
                // For the two SameId types, later messages have no identifier on the wire and take
                // the first message's identifier.
                canMessageOut.Identifier = frameType == FrameType.DiffId_DiffDlc ? Helper.GetUInt32_UpdateIdx(inputMessages, ref idx) : (UInt32)canMessages[0].Identifier;
                if (frameType != FrameType.SameId_SameFdDlc)
                {
                    lenAndFlags = inputMessages[idx++];
                    canMessageOut.IsFD = ((lenAndFlags & 0x80) == 0x80) ? true : false;
                    len = (byte)((int)lenAndFlags & 0x7F);
                }
                else
                {
                    // SameId_SameFdDlc sends neither length nor FD flag after the first message,
                    // so both are copied from message 0.
                    canMessageOut.IsFD = (bool)canMessages[0].IsFD;
                    len = (byte)canMessages[0].Payload.Length;
                }
                canMessageOut.Payload = new byte[len];
                Array.Copy(inputMessages, idx, canMessageOut.Payload, 0, len);
                idx += len;
                canMessages[i] = canMessageOut;
            }
        }
        #endregion deserializeHeaderAndPayloads

        #endregion Private Methods
        #endregion Methods

        #region Obsolete
        
        /// <summary>
        /// This method is obsolete. <c>AbortTx</c> to be used instead.
        /// </summary>
        [Obsolete("This method is obsolete. AbortTx to be used instead.", false)]
        public static UInt32 abort_tx(UCI_CAN_MB target_MB, byte bus) 
        {
            return AbortTx(target_MB, bus);
        }
        
        /// <summary>
        /// This method is obsolete. <c>SetHwFilter</c> to be used instead.
        /// </summary>
        [Obsolete("This method is obsolete. SetHwFilter to be used instead.", false)]
        public static UInt32 SetFilter(UInt32 Mask, UInt32 Pattern, bool block_filter = true, byte bus = 0)
        {
            return ConfigureFilter(Mask, Pattern, false, bus);
        }
        
        /// <summary>
        /// This method is obsolete. <c>ResetFiltersBlockAll</c> to be used instead.
        /// </summary>
        [Obsolete("This method is obsolete. ResetFiltersBlockAll to be used instead.", false)]
        public static UInt32 ResetFilter(byte bus = 0) 
        {
            return SetFiltersBlockAll(bus);
        }

        /// <summary>
        /// This method is obsolete. <c>SendMessages</c> to be used instead.
        /// </summary>
        [Obsolete("This method is obsolete. SendMessages to be used instead.", false)]
        public static UInt32 SendMultipleMessages(CanMessage[] canMessages, UInt32 interval_100us) 
        {
            // Only the low byte of interval_100us is used; for example, 300 becomes 44. The
            // messages go to bus 0 with a 5000 ms timeout.
            return SendMessages(canMessages, 5000, 0, (byte)interval_100us);
        }
        
        /// <summary>
        /// This method is obsolete. <c>GetBusError(out string Description, byte bus = 0)</c> to be used instead.
        /// </summary>
        [Obsolete("This method is obsolete. GetBusError(out string Description, byte bus = 0) to be used instead.", false)]
        public static string GetBusError(byte bus = 0) 
        {
            string Description;
            UInt32 result = GetBusError(out Description, bus);
            if (result != 0)
            {
                // On failure, the last recorded error text is returned in place of the register
                // text, in the same string.
                return ErrorDescription;
            }
            return Description;
        }

        /// <summary>
        /// This method is obsolete. <c>SetBaudrate(CanBaudrate.CAN_BAUDRATE newBaudrate, byte bus = 0)</c> to be used instead.
        /// </summary>
        [Obsolete("This method is obsolete. SetBaudrate(CanBaudrate.CAN_BAUDRATE newBaudrate, byte bus = 0) to be used instead.", false)]
        public static UInt32 SetBaudrate(UInt32 value, byte bus = 0) 
        {
            // Any UInt32 converts to the enum. Whether it names a listed rate is left to
            // SetConfiguration.
            return SetBaudrate((CanBaudrate.CAN_BAUDRATE)value, bus);
        }
        #endregion Obsolete
    }
}
