using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using System;
using System.Collections.Generic;

using System.Diagnostics;

namespace welsaLix.Hardware.UCI.Communication
{
    public class J1850
    {
        #region Variables (private to this class)
        /// <summary>
        /// Static, so every read_message call shares this one timer, and each call restarts it.
        /// </summary>
        private static Stopwatch swTiming = new Stopwatch();
        #endregion

        #region Enums (visible outside of this class)
        /// <summary>
        /// J1850 parameters
        /// </summary>
        /// <remarks>
        /// Values are sent from the PC to the device, so that all fields inside this enum must match
        /// the values in the device. These values must be 32bits!
        /// </remarks>
        public enum Parameter : uint
        {
            // J2534 standard parameters
            PASSIVE_0_DURATION_US,      // Passive 0 duration in us                             UInt32
            PASSIVE_1_DURATION_US,      // Passive 1 duration in us                             UInt32
            ACTIVE_0_DURATION_US,       // Active 0 duration in us                              UInt32
            ACTIVE_1_DURATION_US,       // Active 1 duration in us                              UInt32
            SOF_DURATION_US,            // SOF duration in us                                   UInt32
            EOD_DURATION_US,            // EOD duration in us                                   UInt32
            EOF_DURATION_US,            // EOF duration in us                                   UInt32
            BRK_DURATION_US,            // BRK duration in us                                   UInt32
            IFS_DURATION_US,            // IFS duration in us                                   UInt32
            ADRR_FILTER,                // Address filter for Rx                                UInt32
            LINE_CHECK_TIMING_US,       // Maximum time spent to check line status in us        UInt32

            // J2534 non-standard parameters
            GPIO_DELAY_US = 0x20,       // Maximum time to wait for GPIO voltage to resettled    UInt32
            PWM_BIT_TQ_US,              // Time quanta used when in PWM mode in us               UInt32
            GPIO_READBACK_TIMING_PC,    // Indicated when GPIO are readback in the byte (%)      UInt32
            ARBITRATION_BIT_WINDOW,     // Bit window where the bus is checked for collisions    UInt32
            MAX_TX_RETRY,               // Maximum transmit retry if bus is in collision         UInt32
            RETRY_WAIT_TIME_US,         // Maximum time to wait before starting Tx retry/restart UInt32
            ACTIVE_MIN_MILLIVOLT,       // Minimum Vpp of active state in mV                     UInt32
            PASSIVE_MAX_MILLIVOLT,      // Maximum voltage level of passive state in mV          UInt32
            LISTEN_MODE,                // Listen to all messages even if not addressed          UInt32
            GPIO_READBACK_METHOD,       // GPIO readback method in active state                  UInt32
            TX_VOLTAGE,                 // Tx voltage to be generated in mV                      UInt32
            MAX_GET_MSG_BEF_FORCE_SAVE, // Maximum number of GetMessage before a forced Save    UInt32
            MIN_BIT_IDX_FOR_FORCE_SAVE, // Start of an IFR must be after this bit index          UInt32
            CHECK_LINE_METHOD,          // Indicates what method should be used to check line   UInt32
        };

        /// <summary>
        /// Mirrors Parameter member for member. The obsolete overloads cast between the two by
        /// value, so a change to one must be made to the other at the same position.
        /// </summary>
        public enum J1850_Parameter : uint
        {
            // J2534 standard parameters
            J1850_CFG_PASSIVE_0_DURATION_US,     // Passive 0 duration in us                             UInt32
            J1850_CFG_PASSIVE_1_DURATION_US,     // Passive 1 duration in us                             UInt32
            J1850_CFG_ACTIVE_0_DURATION_US,      // Active 0 duration in us                              UInt32
            J1850_CFG_ACTIVE_1_DURATION_US,      // Active 1 duration in us                              UInt32
            J1850_CFG_SOF_DURATION_US,           // SOF duration in us                                   UInt32
            J1850_CFG_EOD_DURATION_US,           // EOD duration in us                                   UInt32
            J1850_CFG_EOF_DURATION_US,           // EOF duration in us                                   UInt32
            J1850_CFG_BRK_DURATION_US,           // BRK duration in us                                   UInt32
            J1850_CFG_IFS_DURATION_US,           // IFS duration in us                                   UInt32
            J1850_CFG_FILTER,                    // Address filter for Rx                                UInt32
            J1850_CFG_LINE_CHECK_TIMING_US,      // Maximum time spent to check line status in us        UInt32

            // J2534 non-standard parameters
            J1850_CFG_GPIO_DELAY_US = 0x20,       // Maximum time to wait for GPIO voltage to settled    UInt32
            J1850_CFG_PWM_BIT_TQ_US,              // Time quanta used when in PWM mode in us              UInt32
            J1850_CFG_GPIO_READBACK_TIMING_PC,    // Indicated when GPIO are readback in the byte (%)     UInt32
            J1850_CFG_ARBITRATION_BIT_WINDOW,     // Bit window where the bus is checked for collisions   UInt32
            J1850_CFG_MAX_TX_RETRY,               // Maximum transmit retry if bus is in collision        UInt32
            J1850_CFG_RETRY_WAIT_TIME_US,         // Maximum time to wait before starting Tx retry/restart UInt32
            J1850_CFG_ACTIVE_MIN_MILLIVOLT,       // Minimum Vpp of active state in mV                     UInt32
            J1850_CFG_PASSIVE_MAX_MILLIVOLT,      // Maximum voltage level of passive state in mV          UInt32
            J1850_CFG_LISTEN_MODE,                // Listen to all messages even if not addressed          UInt32
            J1850_CFG_GPIO_READBACK_METHOD,       // GPIO readback method in active state                  UInt32
            J1850_CFG_TX_VOLTAGE,                 // Tx voltage to be generated in mV                      UInt32
            J1850_CFG_MAX_GET_MSG_BEF_FORCE_SAVE, // Maximum number of GetMessage before a forced Save     UInt32
            J1850_CFG_MIN_BIT_IDX_FOR_FORCE_SAVE, // Start of an IFR must be after this bit index          UInt32
            J1850_CFG_CHECK_LINE_METHOD,          // Indicates what method should be used to check line   UInt32

        };
        #endregion
        #region Enums
        /// <summary>
        /// Possible J1850 mode
        /// </summary>
        public enum J1850_mode : byte
        {
            /// <summary>
            /// Sent as the single payload byte of the init command, so declaration order fixes the
            /// wire values: VPW is 0, PWM is 1.
            /// </summary>
            VPW,
            PWM,
        };

        /// <summary>
        /// Possible baudrate for PWM mode
        /// </summary>
        public enum J1850_baudrate : byte
        {
            Rate10_4Kbps,
            Rate41_6Kbps,
            Rate83_2Kbps,
        };
        #endregion
        #region Properties (visible outside of this class)
        public static string ErrorDescription
        {
            get { return ErrorType.LastError; }
            // Writes to the LastError shared with Scripting, adding this class's prefix on every
            // assignment.
            set { ErrorType.LastError = "J1850: " + value; }
        }
        #endregion

        #region Methods (visible outside of this class)

        public static uint InitializeMode(J1850.J1850_mode J1850_mode)
        {
            byte[] byResponsePayload = new byte[0];
            byte[] byCommandPayload = new byte[1];
            byCommandPayload[0] = (byte)J1850_mode;

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_INIT, byCommandPayload, out byResponsePayload, ErrorType.UCI_RESPONSE_TIMEOUT);
        }



        public static uint send_message(J1850Message msg, bool expectAnswer = true, uint timeout = 5000)
        {
            List<byte> byList = new List<byte>();
            List<byte> bymsg = new List<byte>();
            byte BitField16 = (byte)(expectAnswer ? 1 : 0);
            byte byFlag;
            byte[] byOutMessage;

            // Construct the header flag
            byFlag = 0;
            // Header byte layout: bits 7..5 priority, bit 4 set when the header is not three
            // bytes, bit 3 set when no IFR is required, bit 2 physical addressing, bits 1..0
            // message type. Only priorities 0..7 fit, because higher bits are lost in the byte
            // cast. read_message decodes the same layout, with the same inverted bits 4 and 3.
            byFlag |= (byte)(msg.Priority << 5);
            byFlag |= (byte)((!msg.Header3Bytes ? 1 : 0) << 4);
            byFlag |= (byte)((!msg.IFRRequired ? 1 : 0) << 3);
            byFlag |= (byte)((msg.PhysicalAddrMode ? 1 : 0) << 2);
            byFlag |= (byte)(msg.MSGType & 0x03);
            // Target and source are always sent, whatever Header3Bytes says. msg.data must not be
            // null, as AddRange throws on null.
            bymsg.Add(byFlag);
            bymsg.Add(msg.Tgt);
            bymsg.Add(msg.Src);
            bymsg.AddRange(msg.data);
            // Payload order: data length as two bytes (high byte first), the expectAnswer byte (1
            // or 0), then header, target, source and data. The length counts data bytes only, not
            // the three bytes before them, and lengths above 65535 lose their high bits. Example:
            // 3 data bytes with expectAnswer true gives 00 03 01 hdr tgt src d0 d1 d2.
            byList.Add((byte)(msg.data.Length >> 8));
            byList.Add((byte)(msg.data.Length));
            byList.Add(BitField16);
            byList.AddRange(bymsg);

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_SEND, byList.ToArray(), out byOutMessage, ErrorType.UCI_RESPONSE_TIMEOUT);
        }

        public static uint read_message(out J1850Message msg, uint timeout = 1000)
        {
            uint uStatus = 0;
            byte[] byResponse = new byte[0];

            msg = new J1850Message();
            msg.data = new byte[0];

            uint uLength = 0;
            uint idx = 0;

            // Polls the device until it returns a non-empty frame or timeout ms have passed. The
            // elapsed time is checked only between polls, so a call can run past timeout by up to
            // one UCI_RESPONSE_TIMEOUT round trip.
            swTiming.Restart();
            do
            {
                // Read the message from the device
                uStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_READ, new byte[0], out byResponse, ErrorType.UCI_RESPONSE_TIMEOUT);

                if (uStatus != 0)
                {
                    return uStatus;
                }

                idx = 0;
                // The first two response bytes hold the frame length; 0 means no frame was
                // returned.
                uLength = Helper.GetUInt16_UpdateIdx(byResponse, ref idx);

                if (uLength == 0)
                {
                    // This response is a timeout
                    ErrorDescription = "A timeout was accured.";
                    // An empty poll is not final: the loop polls again. ERR_BUFFER_EMPTY is
                    // returned only if the timeout runs out first.
                    uStatus = (uint)ErrorType.J2534_Status.ERR_BUFFER_EMPTY;
                }
                else
                {
                    // Clear error description in case of a prior previous try
                    ErrorDescription = "";

                    // Check the case where a valid response is receive
                    byte[] bymsg = new byte[uLength];
                    uint idx2 = 0;

                    // The frame starts right after the 2-byte length. Array.Copy throws if the
                    // response holds fewer than 2 + uLength bytes, and nothing here catches it.
                    Array.Copy(byResponse, 2, bymsg, 0, uLength);

                    // CRC8 runs over the whole frame, including its trailing CRC byte. Undoing the
                    // final inversion leaves the raw register. For a correct frame that register
                    // is always 0xC4, the fixed residue of this CRC. So the frame is checked
                    // without splitting off its CRC byte. A bad frame is rejected at once and is
                    // not polled again.
                    if ((CRC8(0, bymsg) ^ 0xFF) != 0xC4)
                    {
                        ErrorDescription = "Message received has a bad CRC so that the answer is discarded.";
                        return (uint)ErrorType.J2534_Status.ERR_INVALID_MSG;
                    }

                    // Get data and copy it in the Rx Buffer
                    msg.HeaderRaw = bymsg[0];
                    msg.Priority = (byte)((bymsg[0] >> 5) & 0x07);
                    // Bits 4 and 3 are inverted. A clear bit means a three-byte header and IFR
                    // required respectively, matching send_message.
                    msg.Header3Bytes = ((bymsg[0] & 0x10) == 0x10 ? 0 : 1) != 0;
                    msg.IFRRequired = ((bymsg[0] & 0x08) == 0x08 ? 0 : 1) != 0;
                    msg.PhysicalAddrMode = ((bymsg[0] & 0x04) == 0x04 ? 1 : 0) != 0;
                    msg.MSGType = (byte)(bymsg[0] & 0x03);
                    // The last frame byte is the CRC; it is stored but kept out of data.
                    msg.ReceivedCRC = bymsg[bymsg.Length - 1];

                    idx2 = 1;
                    // Only a three-byte header carries target and source. Otherwise data starts
                    // right after the header byte, and Tgt and Src keep their defaults.
                    if (msg.Header3Bytes)
                    {
                        msg.Tgt = bymsg[idx2++];
                        msg.Src = bymsg[idx2++];
                    }

                    uint i;
                    // Data length is the frame length minus the header bytes minus the CRC byte.
                    // Example: a 7-byte frame with a three-byte header gives 7 - 3 - 1 = 3 data
                    // bytes. The frame must be at least header plus CRC long.
                    uint uLenData = (uint)(bymsg.Length - idx2) - 1;
                    msg.data = new byte[uLenData];
                    for (i = 0; i < uLenData; i += 1)
                    {
                        msg.data[i] = bymsg[idx2++];
                    }

                    // No error
                    uStatus = 0;
                    break;
                }
            } while (swTiming.ElapsedMilliseconds < timeout);

            swTiming.Stop();
            return uStatus;
        }

       
        /// <summary>
        /// Reads again while the answer is a negative response (data[0] 0x7F) whose code at data[2]
        /// is 0x78 (response pending). Each read_message call gets the full timeout, and the outer
        /// loop is bounded by the same timeout. Once data[0] is 0x7F, data needs at least 3 bytes,
        /// and an empty frame throws at data[0].
        /// </summary>
        [Obsolete("This method is obsolete. Use J1850OverBitBang for proper timing management.")]
        public static uint read_message_w78(out J1850Message J1850_message, uint timeout = 5000)
        {
            uint uStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;
            J1850_message = new J1850Message();
            Stopwatch sw = new System.Diagnostics.Stopwatch();

            sw.Start();

            // Wait as long as the answer is a response pending
            do
            {
                // Try to read a message
                uStatus = read_message(out J1850_message, timeout);
                if (uStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
                {
                    sw.Stop();
                    sw = null;
                    return uStatus;
                }

                // Check that data have been received
                if (J1850_message.data == null)
                {
                    sw.Stop();
                    sw = null;
                    return (uint)ErrorType.J2534_Status.ERR_INVALID_MSG;
                }

                // Check if the received message is a negative response
                if (J1850_message.data[0] != 0x7F)
                {
                    sw.Stop();
                    sw = null;
                    return (uint)ErrorType.J2534_Status.STATUS_NOERROR;
                }

                // Negative response other than response pending
                if (J1850_message.data[2] != 0x78)
                {
                    sw.Stop();
                    sw = null;
                    return (uint)ErrorType.J2534_Status.ERR_NOT_SUPPORTED;
                }    

            } while (sw.ElapsedMilliseconds < timeout);

            // A timeout while the answer is still pending reports ERR_NOT_SUPPORTED, the same code
            // as any other negative response.
            return (uint)ErrorType.J2534_Status.ERR_NOT_SUPPORTED;
        }

        public static uint clear_tx_buffer()
        {
            byte[] byResponsePayload;
            byte[] byCommandPayload = new byte[1];

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_CLEAR_TX_BUFFER, byCommandPayload, out byResponsePayload, ErrorType.UCI_RESPONSE_TIMEOUT);
        }

        public static uint clear_rx_buffer()
        {
            byte[] byResponsePayload;
            byte[] byCommandPayload = new byte[1];

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_CLEAR_RX_BUFFER, byCommandPayload, out byResponsePayload, ErrorType.UCI_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Set J1850 filter
        /// </summary>
        /// <param name="rx_pattern">Rx_pattern to be applied</param>
        /// <param name="control_mask">control mask to be applied. '1' in position enable filter</param>
        /// <returns></returns>
        public static uint set_filter(byte rx_pattern, byte control_mask)
        {
            // Four slots, as the array overload requires. Only pattern and mask are filled, so
            // slots 2 and 3 go out as 0.
            uint[] uMaskPatternMsg = new uint[4];

            uMaskPatternMsg[0] = rx_pattern;
            uMaskPatternMsg[1] = control_mask;

            uint uiStatus = set_config(J1850.Parameter.ADRR_FILTER, uMaskPatternMsg);

            if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                ErrorDescription += "This error come from J1850 Set_filter function.";
            }

            return uiStatus;
        }

        /// <summary>
        /// Set one parameter of the J1850 configuration
        /// </summary>
        /// <param name="Parameter">Parameter to be set</param>
        /// <param name="new_value">New value to be set</param>
        /// <returns></returns>
        public static uint set_config(J1850.Parameter Parameter, uint new_value)
        {
            // Command format:
            // Byte 0-3: Parameter
            // Byte 4-7: Value

            byte[] byMsg = new byte[2 * 4];  // 4 Bytes for parameter + 4 Byte for value = 8 Bytes
            uint uStatus;

            // Test parameter value to verify if a non weaned parameter was used
            if (Parameter == J1850.Parameter.ADRR_FILTER)
            {
                // ADRR_FILTER is refused here. It has to go through the four-value overload, as
                // set_filter does.
                ErrorDescription = "Non-weaned parameter have been used so that no operation will be done.";
                return (uint)ErrorType.J2534_Status.ERR_NOT_SUPPORTED;
            }

            Helper.AppendUint32ToByteArray(ref byMsg, 0, (uint)Parameter);
            Helper.AppendUint32ToByteArray(ref byMsg, 4, new_value);

            byte[] byResponse;

            uStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_SET_CONFIG, byMsg, out byResponse, ErrorType.UCI_RESPONSE_TIMEOUT);

            return uStatus;
        }

        /// <summary>
        /// Set an array of data for J1850.
        /// </summary>
        /// <param name="Parameter">Parameter to be set</param>
        /// <param name="new_values">Array of 4 values. Send 0 to desactivate.</param>
        /// <returns></returns>
        public static uint set_config(J1850.Parameter Parameter, uint[] new_values)
        {

            byte[] byMsg = new byte[5 * 4];  // 4 Bytes for parameter + 4 x 4 Bytes for values
            byte[] byResponse;
            uint uStatus;
            uint uOffset = 0;

            // Test parameter value to verify if a non weaned parameter was used
            if ((uint)Parameter >= 33)
            {
                // Reached for ids of 33 and up. Accepted ids are the standard parameters 0..10 and
                // GPIO_DELAY_US (0x20); every later id, from PWM_BIT_TQ_US (0x21) on, is refused.
                ErrorDescription = "Non-weaned parameter have been used so that no operation will be done.";
                return (uint)ErrorType.J2534_Status.ERR_NOT_SUPPORTED;
            }

            Helper.AppendUint32ToByteArray(ref byMsg, uOffset, (uint)Parameter);
            uOffset += 4;

            // new_values must hold at least four entries, or indexing throws; entries past the
            // fourth are ignored. The payload is 20 bytes: the id, then four values.
            for (int i = 0; i < 4; i += 1)
            {
                Helper.AppendUint32ToByteArray(ref byMsg, uOffset, new_values[i]);
                uOffset += 4;
            }

            uStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_SET_CONFIG, byMsg, out byResponse, ErrorType.UCI_RESPONSE_TIMEOUT);

            return uStatus;
        }

        // Setters
        [Obsolete("This method is obsolete. J1850.Parameter to be used instead of J1850.J1850_Parameter")]
        public static uint set_config(J1850.J1850_Parameter Parameter, uint new_value)
        {
            // The cast keeps the numeric value, so this relies on J1850_Parameter and Parameter
            // having identical numbering.
            return J1850.set_config((J1850.Parameter)Parameter, (uint)new_value);
        }

        [Obsolete("This method is obsolete. J1850.Parameter to be used instead of J1850.J1850_Parameter")]
        public static uint set_config(J1850.J1850_Parameter Parameter, uint[] new_values)
        {
            return J1850.set_config((J1850.Parameter)Parameter, (uint[])new_values);
        }


        // Getters
        /// <summary>
        /// Get one parameter of the J1850 configuration
        /// </summary>
        /// <param name="Parameter">Parameter to be read.</param>
        /// <param name="new_value">Parameter configured value.</param>
        /// <returns></returns>
        public static uint get_config(J1850.Parameter Parameter, out uint new_value)
        {
            // Command format:
            // Byte 0-3: Parameter

            uint uStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;
            new_value = uint.MaxValue;
            byte[] byMsg = new byte[4]; // 4 Bytes for parameter
            // The value is read from response offset 4; the first four response bytes are skipped.
            uint uOffset = 4;  // 4 Bytes
            byMsg = Helper.ValueToByte((uint)Parameter, 4); // Add parameter

            byte[] byResponse;

            uStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_GET_CONFIG, byMsg, out byResponse, ErrorType.UCI_RESPONSE_TIMEOUT);
            if (uStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uStatus;
            }

            // Any decoding failure, such as a short response, returns ERR_FAILED with new_value
            // back at uint.MaxValue.
            try
            {
                new_value = Helper.GetUInt32_UpdateIdx(byResponse, ref uOffset);
            }
            catch
            {
                new_value = uint.MaxValue;
                return (uint)ErrorType.J2534_Status.ERR_FAILED;
            }

            return uStatus;
        }

        /// <summary>
        /// Get an array of data for J1850.
        /// </summary>
        /// <param name="Parameter">Parameter to be read</param>
        /// <param name="new_values">Array of read values.</param>
        /// <returns></returns>
        public static uint get_config(J1850.Parameter Parameter, out uint[] new_values)
        {
            uint uStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;
            new_values = new uint[4];
            uint uOffset = 4;  // 4 Bytes
            byte[] byMsg = new byte[4]; // 4 Bytes for parameter

            byMsg = Helper.ValueToByte((uint)Parameter, 4);    // Add parameter
            byte[] byResponse;

            uStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_J1850_GET_CONFIG, byMsg, out byResponse, ErrorType.UCI_RESPONSE_TIMEOUT);
            if (uStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uStatus;
            }

            // On failure new_values becomes an empty array, not four zeros, so callers must check
            // the status before indexing.
            try
            {
                for (int i = 0; i < 4; i = i + 1)
                {
                    new_values[i] = Helper.GetUInt32_UpdateIdx(byResponse, ref uOffset);
                }
            }
            catch
            {
                new_values = new uint[0];
                return (uint)ErrorType.J2534_Status.ERR_FAILED;
            }

            return uStatus;
        }

        // Getters
        [Obsolete("This method is obsolete. J1850.Parameter to be used instead of J1850.J1850_Parameter")]
        public static uint get_config(J1850.J1850_Parameter Parameter, out uint new_value)
        {
            return J1850.get_config((J1850.Parameter)Parameter, out new_value);
        }

        [Obsolete("This method is obsolete. J1850.Parameter to be used instead of J1850.J1850_Parameter")]
        public static uint get_config(J1850.J1850_Parameter Parameter, out uint[] new_values)
        {
            return J1850.get_config((J1850.Parameter)Parameter, out new_values);
        }

        #endregion

        #region Methods (visible within this class only)

        /// <summary>
        /// SAE J1850 style CRC-8: polynomial 0x1D, most significant bit first, result inverted.
        /// Passing crc = 0 gives a start value of 0xFF after the first inversion. read_message
        /// relies on these exact settings for its residue check.
        /// </summary>
        private static byte CRC8(byte crc, byte[] msg)
        {
            int length = (int)msg.Length;
            uint i = 0;

            crc = (byte)(crc ^ 0xFF);

            while (length-- > 0)
            {
                crc = (byte)(crc ^ msg[i++]);
                for (uint j = 0; j < 8; j += 1)
                {
                    // The shift is done in int, and the byte cast drops bit 8, which discards the
                    // polynomial's top term.
                    crc = (byte)((crc & 0x80) == 0x80 ? (crc << 1) ^ (byte)0x1D : (crc << 1));
                }
            }

            crc = (byte)(crc & 0xFF);
            crc = (byte)(crc ^ 0xFF);

            return crc;
        }
        #endregion
    }
}
