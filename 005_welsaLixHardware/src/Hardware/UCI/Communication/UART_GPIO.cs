/*
 * Host-side driver for a UART channel on a USB-attached device. Each operation is a request sent
 * through FtdiInterface.SendAndWaitResponse, and the command byte is chosen from the GPIO or
 * K-line family according to the static g_hwMode. Outgoing messages are framed by FrameBuilder
 * according to their format specification. Incoming bytes are polled by UpdateRxBytes into the
 * static rxQueue and parsed by the ISO 14230 or Turban readers, which check a trailing checksum.
 * All state is static and shared by every caller, so SetSignalMode affects every later request.
 */
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace welsaLix.Hardware.UCI.Communication
{
    public class UART_GPIO
    {
        /// <summary>
        /// Identifier sent as the first 32-bit word by SetConfiguration and GetConfiguration. The
        /// aliases share values: Allow_tx and Allow_tx_by_ISR are 3, interbyte_us and us_interbyte
        /// are 4, and SetVoltage follows as 5.
        /// </summary>
        public enum Parameter : uint
        {
            BAUDRATE = 0,
            STOP_BIT,
            PARITY,
            Allow_tx,
            Allow_tx_by_ISR = Allow_tx,
            interbyte_us,
            us_interbyte = interbyte_us,
            SetVoltage,
        }

        /// <summary>
        /// Selects which family of command bytes every request uses: the OVER_GPIO or the
        /// OVER_KLINE variants.
        /// </summary>
        public enum SIGNAL_MODE
        {
            OverKline,
            OverGpio
        }

        /// <summary>
        /// A high level sets bit 31, the same bit convert_address_to_pattern adds to a duration to
        /// mark a high period.
        /// </summary>
        public enum GPIO_level : uint
        {
            UART_GPIO_LOGIC_LOW = 0,
            UART_GPIO_LOGIC_HIGH = 0x80000000,
        }

        /// <summary>
        /// Read at call time by every request method, so changing it redirects all later requests.
        /// Defaults to the GPIO path.
        /// </summary>
        static SIGNAL_MODE g_hwMode = SIGNAL_MODE.OverGpio;
        /// <summary>
        /// Bytes polled from the device that no reader has consumed yet. UpdateRxBytes and
        /// ReadRawBytes enqueue into it, and the readers dequeue from it.
        /// </summary>
        static Queue<byte> rxQueue = new Queue<byte>();
        /// <summary>
        /// The setter stores into the global LastError with a prefix, and the getter returns that
        /// prefixed text. Messages built as "new text " + ErrorDescription therefore carry the
        /// prefix once from the new assignment and once from the earlier text.
        /// </summary>
        public static string ErrorDescription
        {
            get => welsaLix.Hardware.Global.ErrorType.LastError;
            set => welsaLix.Hardware.Global.ErrorType.LastError = "UCI UART_GPIO : " + value;
        }

        /// <summary>
        /// Passes a null init message, so the request's init-message length field is zero and no
        /// message bytes follow it.
        /// </summary>
        public static uint Initialize(uint baudrate, uint interbyte_us, uint[] initPattern)
            => Initialize(baudrate, interbyte_us, initPattern, null);

        /// <summary>
        /// Builds one big-endian request and waits for the device's answer. The layout is baud rate
        /// (4 bytes), inter-byte time (4), pattern count (4), one 4-byte word per pattern entry,
        /// init-message length (4), then the framed init message. Only the return code is passed
        /// back; the response bytes are not examined.
        /// </summary>
        public static uint Initialize(uint baudrate, uint interbyte_us, uint[] initPattern, UartMessage initMessage = null)
        {
            // An empty array stands for "no init message", so the length field becomes zero and
            // Array.Copy copies nothing.
            byte[] initBuf = new byte[0];

            uint buf_ind = 0;
            var cmdA55A = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_INITIALIZE_REQUEST : FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_INITIALIZE_REQUEST;

            FrameBuilder checksum = new FrameBuilder();

            if (initMessage != null)
            {
                // Framing matches SendMessage. Plain Iso14230 passes zero target and source, with
                // the length flag set and the address flag cleared.
                switch (initMessage.Specification)
                {
                    case UartMessage.FormatSpecification.Iso14230:
                        initBuf = checksum.ComputeChecksum_ISO14230(initMessage.Payload, 0x00, 0x00, true, false);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_LenAddress:
                        initBuf = checksum.ComputeChecksum_ISO14230(initMessage.Payload, initMessage.Target, initMessage.Source, true, true);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                        initBuf = checksum.ComputeChecksum_ISO14230(initMessage.Payload, initMessage.Target, initMessage.Source, true, false);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                        initBuf = checksum.ComputeChecksum_ISO14230(initMessage.Payload, initMessage.Target, initMessage.Source, false, true);
                        break;
                    case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                        initBuf = checksum.ComputeChecksum_ISO14230(initMessage.Payload, initMessage.Target, initMessage.Source, false, false);
                        break;
                    case UartMessage.FormatSpecification.TurbanSpec:
                        initBuf = checksum.ComputeChecksum_TURBAN(initMessage.Payload);
                        break;
                    case UartMessage.FormatSpecification.RawMessage:
                        initBuf = initMessage.Payload;
                        break;
                    // An unknown specification returns before any request is sent.
                    default:
                        ErrorDescription = "Initialize() failed : Wrong format specification";
                        return (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_INVALID_ARGS;
                }
            }

            // Example: 26 pattern entries and no init message give 12 + 104 + 4 + 0 = 120 bytes.
            byte[] buf = new byte[12 + initPattern.Length * 4 + 4 + initBuf.Length];
            buf[buf_ind++] = (byte)(baudrate >> 24);
            buf[buf_ind++] = (byte)(baudrate >> 16);
            buf[buf_ind++] = (byte)(baudrate >> 8);
            buf[buf_ind++] = (byte)(baudrate);
            buf[buf_ind++] = (byte)(interbyte_us >> 24);
            buf[buf_ind++] = (byte)(interbyte_us >> 16);
            buf[buf_ind++] = (byte)(interbyte_us >> 8);
            buf[buf_ind++] = (byte)(interbyte_us);
            // The pattern count is a 32-bit big-endian word whose upper three bytes are written as
            // zero, and only the low byte comes from the length.
            buf[buf_ind++] = (byte)(0);
            buf[buf_ind++] = (byte)(0);
            buf[buf_ind++] = (byte)(0);
            buf[buf_ind++] = (byte)(initPattern.Length);
            foreach (var pattern in initPattern)
            {
                buf[buf_ind++] = (byte)(pattern >> 24);
                buf[buf_ind++] = (byte)(pattern >> 16);
                buf[buf_ind++] = (byte)(pattern >> 8);
                buf[buf_ind++] = (byte)(pattern);
            }

            // The init-message length is a 32-bit big-endian word with its upper two bytes zero
            // and the low 16 bits taken from initBuf.Length.
            buf[buf_ind++] = (byte)(0);
            buf[buf_ind++] = (byte)(0);
            buf[buf_ind++] = (byte)(initBuf.Length >> 8);
            buf[buf_ind++] = (byte)(initBuf.Length);

            Array.Copy(initBuf, 0, buf, buf_ind, initBuf.Length);

            // The response in rx is discarded.
            return FtdiInterface.SendAndWaitResponse(1, cmdA55A, buf, out byte[] rx, 5000);
        }


        /// <summary>
        /// A single zero byte is sent as the request payload. The timeout of 1000000 is far larger
        /// than the 5000 used by the configuration requests.
        /// </summary>
        public static uint ClearTxBuffer()
        {
            var cmdA55A = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_CLEAR_TX_QUEUE_REQUEST :
                                                            FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_CLEAR_TX_QUEUE_REQUEST;

            return FtdiInterface.SendAndWaitResponse(1, cmdA55A, new byte[1] { 0 }, out byte[] rx, 1000000);
        }

        /// <summary>
        /// Same request shape as ClearTxBuffer, using the receive-buffer command. It does not touch
        /// the host-side rxQueue.
        /// </summary>
        public static uint ClearRxBuffer()
        {
            var cmdA55A = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_CLEAR_RX_BUFFER_REQUEST :
                                                            FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_CLEAR_RX_BUFFER_REQUEST;

            return FtdiInterface.SendAndWaitResponse(1, cmdA55A, new byte[1] { 0 }, out byte[] rx, 1000000);
        }

        /// <summary>
        /// The 8-byte payload is the parameter identifier at offset 0 and the new value at offset
        /// 4, both written by Helper.AppendUint32ToByteArray.
        /// </summary>
        public static uint SetConfiguration(Parameter parameter, uint new_value)
        {
            byte[] buf = new byte[4 + 4];
            uint param = (uint)parameter;
            var cmdA55A = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_SET_CONFIG_REQUEST :
                                                            FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_SET_CONFIG_REQUEST;

            Helper.AppendUint32ToByteArray(ref buf, 0, param);
            Helper.AppendUint32ToByteArray(ref buf, 4, new_value);

            return FtdiInterface.SendAndWaitResponse(1, cmdA55A, buf, out byte[] rx, 5000);
        }

        /// <summary>
        /// Sends the 4-byte parameter identifier and reads the value from offset 4 of the response.
        /// </summary>
        public static uint GetConfiguration(Parameter parameter, out uint value)
        {
            uint ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
            byte[] buf = new byte[4];
            uint param = (uint)parameter;
            var cmdA55A = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_GET_CONFIG_REQUEST :
                                                             FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_GET_CONFIG_REQUEST;

            // Set before the request, so value reads 0 on every failure path.
            value = 0;
            Helper.AppendUint32ToByteArray(ref buf, 0, param);
            ret_code = FtdiInterface.SendAndWaitResponse(1, cmdA55A, buf, out byte[] rx, 5000);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                return ret_code;
            }

            // Any exception while extracting the value is reported as FT2XX_BUFFER_NOT_SENT and
            // the error text is set.
            try
            {
                value = Helper.GetUInt32(rx, 4);
            }
            catch (Exception)
            {
                ErrorDescription = "GetConfiguration() failed : Failed to retrieve value.";
                return (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_BUFFER_NOT_SENT;
            }

            return (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
        }

        /// <summary>
        /// Only changes the static field; nothing is sent to the device and the result is always
        /// FT_OK.
        /// </summary>
        public static uint SetSignalMode(SIGNAL_MODE mode)
        {
            g_hwMode = mode;
            return (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
        }

        public static uint SendMessage(UartMessage uartMessage)
        {
            return SendMessage(uartMessage, 5000);
        }
        /// <summary>
        /// Frames the payload according to uartMessage.Specification and sends it as a single
        /// transmit request. The response bytes are discarded, and only the return code of
        /// SendAndWaitResponse is passed back.
        /// </summary>
        public static uint SendMessage(UartMessage uartMessage, uint TxTimeout = 5000)
        {
            uint ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
            var cmd = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_TX_TRANSFER_REQUEST :
                                                             FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_TX_TRANSFER_REQUEST;

            FrameBuilder checksum = new FrameBuilder();

            switch (uartMessage.Specification)
            {
                case UartMessage.FormatSpecification.Iso14230:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        checksum.ComputeChecksum_ISO14230(uartMessage.Payload, 0x00, 0x00, true, false), out byte[] rx_1, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_LenAddress:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        checksum.ComputeChecksum_ISO14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, true, true), out byte[] rx_2, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        checksum.ComputeChecksum_ISO14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, true, false), out byte[] rx_3, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        checksum.ComputeChecksum_ISO14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, false, true), out byte[] rx_4, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        checksum.ComputeChecksum_ISO14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, false, false), out byte[] rx_5, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.TurbanSpec:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        checksum.ComputeChecksum_TURBAN(uartMessage.Payload), out byte[] rx_6, TxTimeout);
                    break;
                case UartMessage.FormatSpecification.RawMessage:
                    ret_code = FtdiInterface.SendAndWaitResponse(1, cmd,
                        uartMessage.Payload, out byte[] rx_7, TxTimeout);
                    break;
                // An unknown specification sends nothing and returns FT_FAILED_TO_WRITE.
                default:
                    ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_FAILED_TO_WRITE;
                    ErrorDescription = "SendMessage() failed : Wrong format specification";
                    break;
            }

            return ret_code;
        }

        /// <summary>
        /// The message created here is always replaced by the chosen reader's out value. All five
        /// ISO 14230 variants use one reader, which works out address and length from the header
        /// byte, so the returned Specification is Iso14230 whichever variant was asked for.
        /// </summary>
        public static uint ReadMessage(out UartMessage uartMessage, UartMessage.FormatSpecification formatSpecification, uint timeout)
        {
            uint ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;

            uartMessage = new UartMessage(formatSpecification);

            switch (formatSpecification)
            {
                case UartMessage.FormatSpecification.RawMessage:
                    ret_code = ReadRawBytes(out uartMessage, timeout);
                    break;
                case UartMessage.FormatSpecification.Iso14230:
                case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                case UartMessage.FormatSpecification.Iso14230_LenAddress:
                    ret_code = ReadIso14230Message(out uartMessage, timeout);
                    break;
                case UartMessage.FormatSpecification.TurbanSpec:
                    ret_code = ReadTurbanMessage(out uartMessage, timeout);
                    break;
                default:
                    ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_FAILED_TO_READ;
                    ErrorDescription = "ReadMessage() failed : Wrong format specification";
                    break;
            }

            // Runs after every read, successful or not. Any bytes polled beyond the end of the
            // parsed message are dropped, so the next read starts from a fresh poll.
            rxQueue.Clear();

            return ret_code;
        }

        /// <summary>
        /// Parses one frame in this order: header, optional target and source, optional length
        /// byte, payload, checksum. Each step waits for its bytes through UpdateRxBytes. If a read
        /// fails, the queue is cleared and that step's error code is returned.
        /// </summary>
        private static uint ReadIso14230Message(out UartMessage message, uint srv_byte_timeout)
        {
            uint ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
            message = new UartMessage(UartMessage.FormatSpecification.Iso14230);

            // From ISO 14230
            // Read header byte
            ret_code = UpdateRxBytes(1, srv_byte_timeout);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                ErrorDescription = "ReadIso14230Message() failed to read Iso14230 header byte from the interface. " + ErrorDescription;
                rxQueue.Clear();
                return ret_code;
            }

            byte rx_header = rxQueue.Dequeue();

            // The shift binds tighter than the mask, so this is (rx_header >> 6) & 3. Example:
            // header 0x83 gives format bits 2, meaning an address is present, and length 3.
            var length_byte = rx_header >> 6 & 0b11; // first two bits indicates length byte norm.
            var nothing = rx_header & 0b00111111; // lower six bits indicates message length

            // if bits are 01 then payload length is larger than 63 bytes.
            if (1 == length_byte)
            {
                ErrorDescription = "ReadIso14230Message() failed to read message payload. Don't know how to read payloads larger than 63 bytes.";
                return (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_NOT_SUPPORTED;
            }

            // With address
            if (0 != length_byte)
            {
                ret_code = UpdateRxBytes(2, srv_byte_timeout);
                if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
                {
                    ErrorDescription = "ReadIso14230Message() failed to read target/source bytes from the interface. " + ErrorDescription;
                    rxQueue.Clear();
                    return ret_code;
                }

                message.Target = rxQueue.Dequeue();
                message.Source = rxQueue.Dequeue();
            }
            else
            {
                message.Target = 0x00;
                message.Source = 0x00;
            }

            // Read payload length
            int msgLength = 0;
            // When the low six bits are zero, a separate length byte follows, which allows
            // payloads up to 255 bytes. Example: header 0x80 means address bytes and then a length
            // byte.
            if (nothing == 0x00)
            {
                ret_code = UpdateRxBytes(1, srv_byte_timeout);
                if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
                {
                    ErrorDescription = "ReadIso14230Message() failed to read payload length byte from the interface. " + ErrorDescription;
                    rxQueue.Clear();
                    return ret_code;
                }

                msgLength = rxQueue.Dequeue();
            }
            else
            {
                msgLength = nothing;
            }

            // Read payload
            ret_code = UpdateRxBytes((uint)msgLength, srv_byte_timeout);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                ErrorDescription = "ReadIso14230Message() failed to read payload data from the interface. " + ErrorDescription;
                rxQueue.Clear();
                return ret_code;
            }

            // A length of zero yields an empty payload, and the checksum is still read.
            message.Payload = new byte[msgLength];
            for (int i = 0; i < message.Payload.Length; i++)
            {
                message.Payload[i] = rxQueue.Dequeue();
            }

            // Read checksum
            ret_code = UpdateRxBytes(1, srv_byte_timeout);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                ErrorDescription = "ReadIso14230Message() failed to read checksum byte from the interface. " + ErrorDescription;
                rxQueue.Clear();
                return ret_code;
            }

            byte rx_chk = rxQueue.Dequeue();

            // Calculate checksum
            byte chk = rx_header;
            chk += message.Target;
            chk += message.Source;

            // The separate length byte is part of the sum only when it was actually received.
            if (nothing == 0x00)
            {
                chk += (byte)msgLength;
            }

            foreach (var b in message.Payload)
            {
                chk += (byte)b;
            }

            // On a mismatch, the parsed message is still handed back through the out parameter.
            if (chk != rx_chk)
            {
                return (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_FAILED_CHECKSUM;
            }

            return (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
        }

        /// <summary>
        /// A Turban frame is a 2-byte big-endian length, that many payload bytes, and a 2-byte
        /// big-endian checksum computed by WordTable.ChkSum. Source and target are always zero.
        /// </summary>
        private static uint ReadTurbanMessage(out UartMessage message, uint srv_byte_timeout)
        {
            uint ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
            message = new UartMessage(UartMessage.FormatSpecification.TurbanSpec);
            message.Source = 0x00;
            message.Target = 0x00;

            // From Turban
            ret_code = UpdateRxBytes(2, srv_byte_timeout);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                ErrorDescription = "ReadTurbanMessage() failed to read message length bytes from the interface. " + ErrorDescription;
                rxQueue.Clear();
                return ret_code;
            }

            // C# evaluates operands left to right, so the first byte dequeued is the high byte.
            // Example: 0x01 then 0x02 gives 258.
            int msgLength = rxQueue.Dequeue() << 8 | rxQueue.Dequeue();

            ret_code = UpdateRxBytes((uint)msgLength, srv_byte_timeout);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                ErrorDescription = "ReadTurbanMessage() failed to read message payload from the interface. " + ErrorDescription;
                rxQueue.Clear();
                return ret_code;
            }

            message.Payload = new byte[msgLength];
            for (int i = 0; i < message.Payload.Length; i++)
            {
                message.Payload[i] = rxQueue.Dequeue();
            }

            ret_code = UpdateRxBytes(2, srv_byte_timeout);
            if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                ErrorDescription = "ReadTurbanMessage() failed to read chksum bytes from the interface. " + ErrorDescription;
                rxQueue.Clear();
                return ret_code;
            }

            ushort rx_chk = (ushort)(rxQueue.Dequeue() << 8 | rxQueue.Dequeue());
            // The cast to ushort keeps the full length, because the length was read from 16 bits.
            ushort chk = new WordTable().ChkSum(message.Payload, (ushort)message.Payload.Length, 0);

            if (rx_chk != chk)
            {
                return (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_FAILED_CHECKSUM;
            }

            return (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
        }

        /// <summary>
        /// Repeats receive requests, appending each response to rxQueue, until the queue holds at
        /// least expectedBytes. Because the loop is a do-while, at least one request is sent even
        /// when enough bytes are already queued. A failed request returns its code immediately.
        /// </summary>
        private static uint UpdateRxBytes(uint expectedBytes, uint timeout)
        {
            uint ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;

            Stopwatch timer = new Stopwatch();
            timer.Restart();

            var cmd = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_RX_TRANSFER_REQUEST :
                                                             FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_RX_TRANSFER_REQUEST;

            do
            {
                ret_code = FtdiInterface.SendAndWaitResponse(1, cmd, new byte[1] { 0 }, out byte[] rx, timeout);
                if (ret_code != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
                {
                    return ret_code;
                }

                // Only empty responses are checked against the timer, measured in milliseconds via
                // ElapsedMilliseconds. Responses that add bytes keep the loop going without a time
                // check.
                if (rx.Length == 0)
                {
                    ErrorDescription = "UpdateRxBytes(): No data in response";
                    ret_code = (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_IO_ERROR;
                    if (timer.ElapsedMilliseconds > timeout)
                    {
                        return ret_code;
                    }
                }
                else
                {
                    for (int i = 0; i < rx.Length; i++)
                    {
                        rxQueue.Enqueue(rx[i]);
                    }
                }

            } while (rxQueue.Count < expectedBytes);

            timer.Stop();

            // The loop can end on an empty response only if enough bytes were already queued.
            // Example: one byte expected, two already queued, and the device returns nothing gives
            // FT_OK instead of FT2XX_IO_ERROR.
            if (ret_code == (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_IO_ERROR && rxQueue.Count >= expectedBytes)
            {
                return (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
            }
            else
            {
                return ret_code;
            }
        }

        /// <summary>
        /// Sends exactly one receive request. The payload is any bytes already waiting in rxQueue
        /// followed by the new ones, and the queue is then emptied. An empty response returns
        /// FT2XX_IO_ERROR without filling the payload.
        /// </summary>
        public static uint ReadRawBytes(out UartMessage uartMessage, uint timeout)
        {
            uint ret = (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK;
            var cmd = g_hwMode == SIGNAL_MODE.OverGpio ? FtdiInterface.CommandResponseByte.UART_GPIO_OVER_GPIO_RX_TRANSFER_REQUEST :
                                                             FtdiInterface.CommandResponseByte.UART_GPIO_OVER_KLINE_RX_TRANSFER_REQUEST;

            uartMessage = new UartMessage(UartMessage.FormatSpecification.RawMessage);

            ret = FtdiInterface.SendAndWaitResponse(1, cmd, new byte[1] { 0 }, out byte[] rx, timeout);
            if (ret != (uint)FtdiInterface.Ftd2xxReturnCode.FT_OK)
            {
                return ret;
            }

            if (rx.Length == 0)
            {
                ErrorDescription = "ReadRawBytes() failed : No data in response";
                return (uint)FtdiInterface.Ftd2xxReturnCode.FT2XX_IO_ERROR;
            }

            for (int i = 0; i < rx.Length; i++)
            {
                rxQueue.Enqueue(rx[i]);
            }

            uartMessage.Payload = new byte[rxQueue.Count];
            int ind = 0;
            foreach (var b in rxQueue)
            {
                uartMessage.Payload[ind++] = b;
            }

            rxQueue.Clear();

            return ret;
        }

        /// <summary>
        /// Builds a 26-entry bit-timing pattern for Initialize. Each entry is a duration in
        /// microseconds, with bit 31 added for a high level. Entry 0 is a low start bit, entries 1
        /// to 8 are the data bits sent least significant first, entry 9 is a high stop bit, and
        /// entries 10 to 25 stay zero.
        /// </summary>
        public static uint[] convert_address_to_pattern(byte address_word, uint baudrate)
        {
            uint[] pattern = new uint[26];
            uint one_bit_us = 0;

            // Integer division, so baud 10400 gives 96 µs and baud 5 gives 200000 µs. A baud rate
            // of 0 throws DivideByZeroException.
            one_bit_us = 1000000 / baudrate;

            pattern[0] = one_bit_us;
            // Add data bits
            for (int i = 1; i < 8 + 1; i++)
            {
                if ((address_word & 0x01) == 0)
                {
                    pattern[i] = one_bit_us;
                }
                else
                {
                    // Example: address 0x33 is 00110011, which read from the least significant bit
                    // makes entries 1, 2, 5 and 6 high and entries 3, 4, 7 and 8 low.
                    pattern[i] = 0x80000000 + one_bit_us;
                }
                // Shifts the next bit into position 0 for the following pass.
                address_word = (byte)(address_word >> 1);
            }
            // Add stop bit
            pattern[8 + 1] = 0x80000000 + one_bit_us;

            return pattern;
        }
    }
}
