/*
 * Runs a byte-oriented serial link through a device that answers
 * FtdiInterface.SendAndWaitResponse. Each public call chooses a CAN-family or GPIO-family command
 * byte from the static signal mode, packs a request and returns the uint status of that exchange.
 * Outgoing messages are framed by FrameBuilder according to their format specification. Incoming
 * messages are built by polling the receive command into one shared static byte queue until
 * header, payload and checksum are all present. SetSignalMode has to run before the calls it
 * should affect, because every method reads the mode when it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware.UCI.Communication
{
    public class UART_CAN
    {
        /// <summary>
        /// The level occupies only bit 31. It can therefore be added to a duration held in the
        /// lower 31 bits of a pattern word, which is how convert_address_to_pattern builds its
        /// entries.
        /// </summary>
        public enum UART_CAN_level : uint
        {
            UART_CAN_RECESSIVE = 0x00000000,
            UART_CAN_DOMINANT = 0x80000000
        }

        /// <summary>
        /// Chooses which command family (UART_CAN_* or UART_GPIO_*) every request in this class
        /// uses.
        /// </summary>
        public enum SIGNAL_MODE
        {
            OverCan,
            OverGpio
        }
        /// <summary>
        /// The field is static, so a single mode applies to the whole process, and no lock protects
        /// it. It stays OverCan until SetSignalMode is called.
        /// </summary>
        private static SIGNAL_MODE current_signal_mode = SIGNAL_MODE.OverCan;
        /// <summary>
        /// The setter prefixes every assigned text with the class tag before storing it in
        /// ErrorType.LastError. The readers build "context. " + ErrorDescription, so they rely on
        /// the getter returning the earlier text.
        /// </summary>
        public static string ErrorDescription { get => ErrorType.LastError; set => ErrorType.LastError = "UCI.Communication.UART_CAN() @ " + value; }
        /// <summary>
        /// Staging buffer that all readers share. Bytes from one poll that go beyond the field
        /// being read stay queued and satisfy the next ReadBytesWithTimeout call. ReadMessage and
        /// ReadRawBytes empty it, so anything received after a message is dropped.
        /// </summary>
        private static Queue<byte> ReceivedData = new Queue<byte>();

        /// <summary>
        /// The values are sent as the 32-bit parameter id. Allow_tx and Allow_tx_by_ISR are aliases
        /// for 3, and interbyte_us and us_interbyte are aliases for 4.
        /// </summary>
        public enum Parameter : uint
        {
            BAUDRATE = 0,
            STOP_BIT = 1,
            PARITY = 2,
            Allow_tx = 3,
            Allow_tx_by_ISR = 3,
            interbyte_us = 4,
            us_interbyte = 4
        }

        public static uint[] PatternSlowInit;
        public static uint[] PatternFastInit;

        /// <summary>
        /// Passing null gives a request whose init-message length field is zero and which carries
        /// no message bytes.
        /// </summary>
        public static uint Initialize(uint baudrate, uint interbyte_us, uint[] initPattern)
        {
            return Initialize(baudrate, interbyte_us, initPattern, null);
        }

        public static uint Initialize(uint baudrate, uint interbyte_us, uint[] initPattern, UartMessage initMessage)
        {
            byte[] initMessageBuf = new byte[0];
            uint ioffset = 0;
            // The command byte is resolved here, so a SetSignalMode call made later does not
            // affect this request.
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_INIT : FtdiInterface.CommandResponseByte.UART_GPIO_INIT;
            FrameBuilder toi = new FrameBuilder();
            byte[] tx;

            // With no init message, initMessageBuf stays empty. The frame then ends with a zero
            // length field.
            if (initMessage != null)
            {
                switch (initMessage.Specification)
                {
                    case UartMessage.FormatSpecification.Iso14230:
                        // Plain Iso14230 sends zeros for target and source and uses the same flags
                        // as Iso14230_LenNoAddress.
                        initMessageBuf = toi.ToIso14230(initMessage.Payload, 0x00 /* not used for this format */, 0x00 /* not used for this format */, true, false);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_LenAddress:
                        initMessageBuf = toi.ToIso14230(initMessage.Payload, initMessage.Target, initMessage.Source, true, true);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                        initMessageBuf = toi.ToIso14230(initMessage.Payload, initMessage.Target, initMessage.Source, true, false);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                        initMessageBuf = toi.ToIso14230(initMessage.Payload, initMessage.Target, initMessage.Source, false, true);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                        initMessageBuf = toi.ToIso14230(initMessage.Payload, initMessage.Target, initMessage.Source, false, false);
                        break;
                    case UartMessage.FormatSpecification.TurbanSpec:
                        initMessageBuf = toi.ToTurbanSpec(initMessage.Payload);
                        break;
                    case UartMessage.FormatSpecification.RawMessage:
                        initMessageBuf = initMessage.Payload;
                        break;
                    default:
                        // Returns before anything is sent to the device.
                        ErrorDescription = "invalid UartMessage.FormatSpecification";
                        return (uint)Global.ErrorCode.UART_CAN_INVALID_MESSAGE_FORMAT;
                }
            }
            
            // Request layout: 4 bytes baud rate, 4 bytes inter-byte time, 4 bytes pattern count, 4
            // bytes per pattern entry, 4 bytes message length, then the message. For example, baud
            // 10400 with 2 entries and a 3-byte message gives 4+4+4+8+4+3 = 27 bytes, starting 00
            // 00 28 A0 (big-endian).
            tx = new byte[4 + 4 + 4 + initPattern.Length * 4 + 4 + initMessageBuf.Length];
            tx[ioffset++] = (byte)(baudrate >> 24);
            tx[ioffset++] = (byte)(baudrate >> 16);
            tx[ioffset++] = (byte)(baudrate >> 8);
            tx[ioffset++] = (byte)(baudrate     );
            tx[ioffset++] = (byte)(interbyte_us >> 24);
            tx[ioffset++] = (byte)(interbyte_us >> 16);
            tx[ioffset++] = (byte)(interbyte_us >> 8);
            tx[ioffset++] = (byte)(interbyte_us);
            // Only the low byte of the count field carries the count, so this field can only
            // represent 0 to 255 entries.
            tx[ioffset++] = 0;
            tx[ioffset++] = 0;
            tx[ioffset++] = 0;
            tx[ioffset++] = (byte)initPattern.Length;
            // Every entry is written most significant byte first, with its level bit and duration
            // exactly as produced by convert_address_to_pattern.
            foreach (uint init in initPattern)
            {
                tx[ioffset++] = (byte)(init >> 24);
                tx[ioffset++] = (byte)(init >> 16);
                tx[ioffset++] = (byte)(init >> 8);
                tx[ioffset++] = (byte)(init     );
            }
            // The message length is stored in the low 16 bits, big-endian, and the upper two bytes
            // are zero.
            tx[ioffset++] = 0;
            tx[ioffset++] = 0;
            tx[ioffset++] = (byte)(initMessageBuf.Length >> 8);
            tx[ioffset++] = (byte)(initMessageBuf.Length);
            Array.Copy(initMessageBuf, 0, tx, ioffset, initMessageBuf.Length);

            // The response bytes are discarded. The caller receives only the status.
            return FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, tx, out byte[] rx, (uint)FtdiInterface.Timeout.IpcDefault);
        }


        /// <summary>
        /// Sends a one-byte zero payload as the command argument and uses the shorter SerialDefault
        /// timeout instead of IpcDefault.
        /// </summary>
        public static uint ClearTxBuffer()
        {
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_CLEAR_TX_BUFFER : FtdiInterface.CommandResponseByte.UART_GPIO_CLEAR_TX_BUFFER;
            return FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, new byte[1], out byte[]rx, (uint)FtdiInterface.Timeout.SerialDefault);

        }
        public static uint ClearRxBuffer()
        {
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_CLEAR_RX_BUFFER : FtdiInterface.CommandResponseByte.UART_GPIO_CLEAR_RX_BUFFER;
            return FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, new byte[1], out byte[]rx, (uint)FtdiInterface.Timeout.SerialDefault);

        }
        /// <summary>
        /// Request is 8 bytes: the parameter id at offset 0 and the value at offset 4. The byte
        /// order is whatever Helper.AppendUint32ToByteArray writes.
        /// </summary>
        public static uint SetConfiguration(Parameter parameter, uint new_value)
        {
            byte[] tx = new byte[8];
            uint  v_uint = (uint)parameter;
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_SET_CONFIG : FtdiInterface.CommandResponseByte.UART_GPIO_SET_CONFIG;
            Helper.AppendUint32ToByteArray(ref tx, 0, v_uint);
            Helper.AppendUint32ToByteArray(ref tx, 4, (uint)new_value);

            return FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, tx, out byte[] rx, (uint)FtdiInterface.Timeout.IpcDefault);
        }

        public static uint GetConfiguration(Parameter parameter, out uint value)
        {
            uint iStatus = (uint)Global.ErrorCode.NO_ERROR;
            byte[] tx_buf = new byte[4];
            uint v_uint = (uint)parameter;
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_GET_CONFIG : FtdiInterface.CommandResponseByte.UART_GPIO_GET_CONFIG;

            // The out value is preset to the numeric value of ErrorCode.NO_ERROR. A failed
            // exchange therefore leaves that number in value, not a reading.
            value = (uint)Global.ErrorCode.NO_ERROR;
            Helper.AppendUint32ToByteArray(ref tx_buf, 0, v_uint);


            byte[] rx;
            iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, tx_buf, out rx, (uint)FtdiInterface.Timeout.IpcDefault);
            if (iStatus != (uint)Global.ErrorCode.NO_ERROR)
            {
                return iStatus;
            }
            try
            {
                // The reading is taken from offset 4 of the response, and the first four bytes are
                // skipped. A response too short to decode raises an exception, which becomes
                // VALUE_ERROR.
                value = Helper.GetUInt32(rx, 4);
            }
            catch (Exception)
            {
                ErrorDescription =  "failed to decode received response";
                return (uint)Global.ErrorCode.VALUE_ERROR;
            }


            return (uint)Global.ErrorCode.NO_ERROR;
        }
        /// <summary>
        /// Only stores the mode and sends nothing to the device, so it always returns NO_ERROR. The
        /// mode takes effect on the next call that builds a request.
        /// </summary>
        public static uint SetSignalMode(SIGNAL_MODE mode)
        {
            current_signal_mode = mode;
            return (uint)Global.ErrorCode.NO_ERROR;
        }
        /// <summary>
        /// Uses IpcDefault as the transmit timeout.
        /// </summary>
        public static uint SendMessage(UartMessage uartMessage)
        {
            return SendMessage(uartMessage, (uint)FtdiInterface.Timeout.IpcDefault);
        }
        /// <summary>
        /// Frames the payload according to the message's Specification and sends it in one
        /// exchange. The rx1 to rx7 names are distinct because every case section of a C# switch
        /// shares one declaration space.
        /// </summary>
        public static uint SendMessage(UartMessage uartMessage, uint TxTimeout)
        {
            uint iStatus = (uint)ErrorCode.NO_ERROR;
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_TX : FtdiInterface.CommandResponseByte.UART_GPIO_TX;
            FrameBuilder toi = new FrameBuilder();

            switch (uartMessage.Specification)
            {
                case UartMessage.FormatSpecification.Iso14230:
                    // As in Initialize, plain Iso14230 sends zero addresses with the length flag
                    // set and the address flag clear.
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, toi.ToIso14230(uartMessage.Payload, 0x00 /* not used for this format */, 0x00 /* not used for this format */, true, false), out byte[] rx1, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_LenAddress:
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, toi.ToIso14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, true, true), out byte[] rx2, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, toi.ToIso14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, true, false), out byte[] rx3, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, toi.ToIso14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, false, true), out byte[] rx4, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, toi.ToIso14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, false, false), out byte[] rx5, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.TurbanSpec:
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, toi.ToTurbanSpec(uartMessage.Payload), out byte[] rx6, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.RawMessage:
                    iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, uartMessage.Payload, out byte[] rx7, TxTimeout);
                    break;
                default:
                    // No request is sent for an unknown specification.
                    iStatus = (uint)ErrorCode.UART_CAN_INVALID_MESSAGE_FORMAT;
                    ErrorDescription = "invalid UartMessage.FormatSpecification";
                    break;
            }

            return iStatus;
        }
        /// <summary>
        /// Every Iso14230 variant goes to the same reader, because the received header byte itself
        /// says whether addresses and a length byte follow. The returned message carries the
        /// reader's own Specification, not the variant that was requested.
        /// </summary>
        public static uint ReadMessage(out UartMessage uartMessage, UartMessage.FormatSpecification formatSpecification, uint timeout)
        {
            uint iStatus = (uint)ErrorCode.NO_ERROR;
            // Every valid case overwrites this object. It survives only in the default branch,
            // where it satisfies the out parameter.
            uartMessage = new UartMessage(formatSpecification);
            switch (formatSpecification)
            {
                case UartMessage.FormatSpecification.RawMessage:
                    iStatus = ReadRawBytes(out uartMessage, timeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230:
                case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                case UartMessage.FormatSpecification.Iso14230_LenAddress:
                    iStatus = ReadIso14230Bytes(out uartMessage, timeout);
                    break;
                case UartMessage.FormatSpecification.TurbanSpec:
                    iStatus = ReadTurbanSpecBytes(out uartMessage, timeout);
                    break;
                default:
                    iStatus = (uint)ErrorCode.UART_CAN_INVALID_MESSAGE_FORMAT;
                    ErrorDescription = "invalid UartMessage.FormatSpecification";
                    break;
            }
            // Runs after every outcome, success or error, so the next read starts with an empty
            // queue.
            ReceivedData.Clear();
            return iStatus;
        }
        private static uint ReadIso14230Bytes(out UartMessage uartMessage, uint timeout)
        {
            uint iStatus = (uint)ErrorCode.NO_ERROR;
            uartMessage = new UartMessage(UartMessage.FormatSpecification.Iso14230);
            #region read message header
            iStatus = ReadBytesWithTimeout(1, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                ErrorDescription = "failed to read header of ISO14230 message. " + ErrorDescription;
                ReceivedData.Clear();
                return iStatus;
            }
            byte headerByte = ReceivedData.Dequeue();
            // The top two bits select the address mode and the low six bits hold the length. For
            // example, 0x83 gives mode 2 and length 3, and 0x80 gives mode 2 with a separate
            // length byte.
            int numAddressBytes = headerByte >> 6;
            int msgLength = headerByte & 0x3F;

            // Mode 1 is rejected. Modes 2 and 3 both read two address bytes.
            if (1 == numAddressBytes)
            {
                ErrorDescription = "no valid ISO14230 message: header uses unused format bits";
                return (uint)ErrorCode.UART_CAN_INVALID_FORMAT_BITS;
            }
            // Target comes first and source second, in the order they are dequeued.
            if (numAddressBytes != 0)
            {
                // read target and source address bytes
                iStatus = ReadBytesWithTimeout(2, timeout);
                if (iStatus != (uint)ErrorCode.NO_ERROR)
                {
                    ErrorDescription = "failed to read header of ISO14230 message. " + ErrorDescription;
                    ReceivedData.Clear();
                    return iStatus;
                }
                uartMessage.Target = ReceivedData.Dequeue();
                uartMessage.Source = ReceivedData.Dequeue();
            }
            else
            {
                uartMessage.Target = 0x00;
                uartMessage.Source = 0x00;
            }
            // determine message length
            int payloadLength = 0;
            // A zero length field means a separate length byte follows the addresses, which allows
            // payloads of up to 255 bytes.
            if (msgLength == 0)
            {
                // read length byte
                iStatus = ReadBytesWithTimeout(1, timeout);
                if (iStatus != (uint)ErrorCode.NO_ERROR)
                {
                    ErrorDescription = "failed to read header of ISO14230 message. " + ErrorDescription;
                    ReceivedData.Clear();
                    return iStatus;
                }
                payloadLength = ReceivedData.Dequeue();
            }
            else
            {
                payloadLength = msgLength;
            }
            // A zero payload length still polls the device once, because ReadBytesWithTimeout uses
            // a do-while loop.
            iStatus = ReadBytesWithTimeout((uint)payloadLength, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                ErrorDescription = "failed to read payload of ISO14230 message. " + ErrorDescription;
                ReceivedData.Clear();
                return iStatus;
            }
            uartMessage.Payload = new byte[payloadLength];
            for (int i = 0; i < uartMessage.Payload.Length; i++)
            {
                uartMessage.Payload[i] = ReceivedData.Dequeue();
            }
            #endregion

            #region check sum
            iStatus = ReadBytesWithTimeout(1, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                ErrorDescription = "failed to read check sum of ISO14230 message. " + ErrorDescription;
                ReceivedData.Clear();
                return iStatus;
            }
            byte chkSum = ReceivedData.Dequeue();
            // The checksum is the 8-bit wrapping sum of every byte before it: header, target,
            // source (zero when absent), the length byte when present, and the payload. Example:
            // 0x83, 0x10, 0xF1 and payload 01 02 03 gives 0x184, truncated to 0x84, plus 6, which
            // is 0x8A.
            byte chk = (byte)(headerByte + uartMessage.Target + uartMessage.Source + ((msgLength == 0) ? (payloadLength) : (0x00)));
            for (int i = 0; i < uartMessage.Payload.Length; i++)
            {
                chk += uartMessage.Payload[i];
            }
            if (chk != chkSum)
            {
                // On a mismatch the decoded payload and addresses stay in uartMessage, and only
                // the status reports the failure.
                return (uint)ErrorCode.UART_CAN_INVALID_CHECK_SUM;
            }
            #endregion

            #region return message and OK
            return (uint)ErrorCode.NO_ERROR;
            #endregion
        }

        /// <summary>
        /// TurbanSpec frame: a 2-byte big-endian payload length, the payload, then a 2-byte
        /// big-endian CRC calculated over the payload only.
        /// </summary>
        private static uint ReadTurbanSpecBytes(out UartMessage uartMessage, uint timeout)
        {
            uint iStatus = (uint)ErrorCode.NO_ERROR;
            uartMessage = new UartMessage(UartMessage.FormatSpecification.TurbanSpec);
            // Zero is stored so callers see defined address values.
            uartMessage.Source = 0x00;      // unused in this message format
            uartMessage.Target = 0x00;      // unused in this message format

            #region read payload length header & payload
            // read 2 bytes of payload length
            iStatus = ReadBytesWithTimeout(2, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                ErrorDescription = "failed to read header of TurbanSpec message. " + ErrorDescription;
                ReceivedData.Clear();
                return iStatus;
            }
            // C# evaluates operands left to right, so the first byte dequeued is the high byte.
            // For example, 01 04 gives 260.
            int payload_length = (ReceivedData.Dequeue() << 8) | ReceivedData.Dequeue();
            iStatus = ReadBytesWithTimeout((uint)payload_length, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                ErrorDescription = "failed to read payload of TurbanSpec message. " + ErrorDescription;
                ReceivedData.Clear();
                return iStatus;
            }
            uartMessage.Payload = new byte[payload_length];
            for (int i = 0; i < uartMessage.Payload.Length; i++)
            {
                uartMessage.Payload[i] = ReceivedData.Dequeue();
            }

            #endregion
            #region read check sum and check
            iStatus = ReadBytesWithTimeout(2, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                ErrorDescription = "failed to read check sum of TurbanSpec message. " + ErrorDescription;
                ReceivedData.Clear();
                return iStatus;
            }
            ushort msgChkSum = (ushort)((ReceivedData.Dequeue() << 8) | ReceivedData.Dequeue());
            // The CRC starts from 0x0000. The ushort cast cannot truncate the length, because the
            // length came from a 16-bit header.
            ushort chkSum = new WordTable().iCRC16(uartMessage.Payload, (ushort)uartMessage.Payload.Length, 0x0000);
            if (msgChkSum != chkSum)
            {
                return (uint)ErrorCode.UART_CAN_INVALID_CHECK_SUM;
            }
            #endregion

            return (uint)ErrorCode.NO_ERROR;
        }
        /// <summary>
        /// Polls until the queue holds numBytes in total, counting bytes left over from earlier
        /// polls, not numBytes newly received bytes. Each poll waits up to timeout, so the whole
        /// call can take longer than timeout.
        /// </summary>
        private static uint ReadBytesWithTimeout(uint numBytes, uint timeout)
        {
            uint iStatus = (uint)ErrorCode.NO_ERROR;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_RX : FtdiInterface.CommandResponseByte.UART_GPIO_RX; ;
            // The do-while loop always polls at least once, even when enough bytes are already
            // queued.
            do
            {
                iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, new byte[1], out byte[] rx, timeout);
                if (iStatus != (uint)ErrorCode.NO_ERROR)
                {
                    // A transport error ends the read at once, and any bytes already queued stay
                    // there.
                    return iStatus;
                }
                // An empty reply means no data yet. The loop keeps polling until the stopwatch
                // passes timeout.
                if (rx.Length == 0)
                {
                    ErrorDescription = "expected bytes did not show up. current state of received data attached";
                    iStatus = (uint)ErrorCode.OPERATION_TIMEOUT;
                    // Elapsed time is measured in milliseconds against the same timeout value that
                    // is passed to each poll.
                    if (stopwatch.ElapsedMilliseconds > timeout)
                    {
                        return iStatus; // TIMEOUT
                    }
                }
                else
                {
                    for (int i = 0; i < rx.Length; i++)
                    {
                        ReceivedData.Enqueue(rx[i]);
                    }
                }
            } while (ReceivedData.Count < numBytes);
            stopwatch.Stop();
            // A non-empty poll does not reset iStatus, so an earlier empty poll can leave
            // OPERATION_TIMEOUT set. The loop condition guarantees Count is at least numBytes
            // here, and this case is then treated as success.
            if (((int)iStatus == (int)ErrorCode.OPERATION_TIMEOUT) && (ReceivedData.Count >= numBytes))
            {
                // although we got a timeout message we 've received enough data. the last loop was of limited time. 
                        // we do not want to fail because of this. (we only wanted to quit because of the timeout in cause 
                        // we are stuck. this is not the case - so let's go on.)
            }
            else
            {
                return iStatus; // can either be error or timeout (even if the needed amount of data is present; the message is damaged in this case (guess))
            }
            return (uint)ErrorCode.NO_ERROR;
        }
        
        /// <summary>
        /// Makes one poll with no waiting loop. An empty reply returns OPERATION_TIMEOUT at once
        /// without retrying.
        /// </summary>
        public  static uint ReadRawBytes(out UartMessage uartMessage, uint timeout)
        {
            uint iStatus = (uint)ErrorCode.NO_ERROR;
            FtdiInterface.CommandResponseByte exec = (current_signal_mode == SIGNAL_MODE.OverCan) ? FtdiInterface.CommandResponseByte.UART_CAN_RX : FtdiInterface.CommandResponseByte.UART_GPIO_RX; ;
            uartMessage = new UartMessage(UartMessage.FormatSpecification.RawMessage);
            iStatus = FtdiInterface.SendAndWaitResponse((uint)FtdiInterface.Exec.EXEC_WRITE, exec, new byte[1], out byte[] rx, timeout);
            if (iStatus != (uint)ErrorCode.NO_ERROR)
            {
                return iStatus;
            }
            if (rx.Length == 0)
            {
                ErrorDescription = "expected bytes did not show up in time. current state of received data attached";
                return (uint)ErrorCode.OPERATION_TIMEOUT;
            }
            for (int i = 0; i < rx.Length; i++)
            {
                ReceivedData.Enqueue(rx[i]);
            }

            // The payload holds any bytes already queued, followed by the newly received ones, in
            // arrival order.
            uartMessage.Payload = new byte[ReceivedData.Count];
            int j = 0;
            foreach (byte b in ReceivedData)
            {
                uartMessage.Payload[j++] = b;
            }
            ReceivedData.Clear();
            return iStatus;
        }
        #region helper methods
        /// <summary>
        /// Builds 10 pattern entries: a start bit, 8 address bits least significant first, and a
        /// stop bit. Each entry is a duration in microseconds, with bit 31 set for a dominant
        /// level.
        /// </summary>
        public static uint[] convert_address_to_pattern(byte address_word, uint baudrate)
        {
            uint[] Pattern = new uint[8 + 1 + 1];
            uint bit_time;
            int patternidx;

            // Integer division truncates. For example, 10400 baud gives 96 µs. A baudrate of 0
            // throws DivideByZeroException, and a baudrate above 1,000,000 gives 0.
            bit_time = 1 * (1000*1000)/ baudrate;
            // fill the startbit in the pattern
            Pattern[0] = bit_time;

            // Example: address 0x05 at 10400 baud gives 96, D+96, 96, D+96, 96, 96, 96, 96, 96,
            // D+96, where D is UART_CAN_DOMINANT.
            for (patternidx = 1; patternidx < 8 + 1; patternidx++)
            {
                if ((address_word & 0x01) == 0)
                {
                    Pattern[patternidx] = bit_time;
                }
                else
                {
                    Pattern[patternidx] = (uint)UART_CAN_level.UART_CAN_DOMINANT + bit_time;
                }
                // Shifting right brings the next higher bit into position 0, so the bits are
                // emitted least significant first.
                address_word >>= 1;
            }
            // fill the stopbit in the pattern
            Pattern[8 + 1] = (uint)UART_CAN_level.UART_CAN_DOMINANT + bit_time;

            return Pattern;
        }
        #endregion
    }
}
