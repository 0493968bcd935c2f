using System;
using System.Collections.Generic;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using static welsaLix.Hardware.UCI.Base.FtdiInterface;

namespace welsaLix.Hardware.UCI.Communication
{
    /// <summary>
    ///     Provides method for performing UART over K-Line communication.
    /// </summary>
    public class UART_KLINE
    {
        private static SIGNAL_MODE signalMode = SIGNAL_MODE.OverKline;

        private static Queue<byte> rxQueue = new Queue<byte>();

        /// <summary>
        ///     A pattern for slow initialization timing according to the ISO 14230 standard.
        /// </summary>
        public static uint[] PatternSlowInit = {5000, 5000, 5010, 5 * 1010, 5000, 3 * 1000, 2 * 1000, 8000, 2040, 0, 0};

        /// <summary>
        ///     A pattern for fast initialization timing according to the ISO 14230 standard.
        /// </summary>
        public static uint[] PatternFastInit = {68500, 3 * 1000, 2 * 1000, 8000, 2040, 0, 0};

        public enum SIGNAL_MODE
        {
            OverKline,
            OverGpio,
        }
        public enum KLINE_level : uint
        {
            UART_KLINE_LOGIC_LOW = 0x00000000,
            UART_KLINE_LOGIC_HIGH = 0x80000000,
        }

        public enum Parameter : uint
        {
            BAUDRATE = 0,
            /// <remarks>Values: 1 or 2 </remarks>
            STOP_BIT = 1,
            /// <remarks>Values: none, odd or even  </remarks>
            PARITY = 2,
            Allow_tx = 3,
            Allow_tx_by_ISR = 3,
            interbyte_us = 4,
            us_interbyte = 4,
            // names of the 008 K-line stacks (KwpOverKline, Kw1281OverKline)
            Baudrate = BAUDRATE, BAUD = BAUDRATE, InterBytesTimeout = interbyte_us, FastInitTime = 5
        }

        /// <summary>
        /// A human-readable description of any error code returned by this class.
        /// </summary>
        public static string ErrorDescription
        {
            set { ErrorType.LastError = StringTable.Get(19848) + value; }
            get { return ErrorType.LastError; }
        }
        
        /// <summary>
        /// Initiates the K-Line communication (wakeup).
        /// </summary>
        /// <param name="baudrate">Baudrate used for subsequent communication.</param>
        /// <param name="interbyte_us">Intermessage timing in microseconds (between two consecutive bytes sent).</param>
        /// <param name="initPattern">An array containing the timing pattern to use (send) for initiating the communication.</param>
        ///
        public static uint Initialize(uint baudrate, uint interbyte_us, uint[] initPattern)
        {
            return Initialize(baudrate, interbyte_us, initPattern, null);
        }

        /// <summary>
        /// Initiates the K-Line communication (wakeup).
        /// </summary>
        /// <param name="baudrate">Baudrate used for subsequent communication.</param>
        /// <param name="interbyte_us">Intermessage timing in microseconds (between two consecutive bytes sent).</param>
        /// <param name="initPattern">An array containing the timing pattern to use (send) for initiating the communication.</param>
        /// <param name="initMessage">An optional message to send after the wakeup pattern has been transmitted.</param>
        public static uint Initialize(uint baudrate, uint interbyte_us, uint[] initPattern, UartMessage initMessage)
        {
            var payload = new byte[0]; // default to an empty payload
            uint i = 0;

            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_INIT_cmd
                : CommandResponseByte.UART_GPIO_INIT_cmd;

            var helper = new FrameBuilder();

            if (initMessage != null)
            {
                switch (initMessage.Specification)
                {
                    case UartMessage.FormatSpecification.Iso14230:
                        payload = helper.TranslateIso14230(initMessage.Payload, 0x00, 0x00,
                            true, false);
                        break;

                    case UartMessage.FormatSpecification.Iso14230_LenAddress:
                        payload = helper.TranslateIso14230(initMessage.Payload, initMessage.Target,
                            initMessage.Source, true, true);
                        break;

                    case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                        payload = helper.TranslateIso14230(initMessage.Payload, initMessage.Target,
                            initMessage.Source, true, false);
                        break;

                    case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                        payload = helper.TranslateIso14230(initMessage.Payload, initMessage.Target,
                            initMessage.Source, false, true);
                        break;

                    case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                        payload = helper.TranslateIso14230(initMessage.Payload, initMessage.Target,
                            initMessage.Source, false, false);
                        break;

                    case UartMessage.FormatSpecification.TurbanSpec:
                        payload = helper.TranslateTurbanToDon(initMessage.Payload);
                        break;

                    case UartMessage.FormatSpecification.RawMessage:
                        payload = initMessage.Payload;
                        break;

                    default:
                        ErrorDescription = StringTable.Get(19870);
                        return (uint)UartMessageErrorCode.ERR_UART_BAD_ARGUMENT;
                }
            }

            var buffer = new byte[12 +
                initPattern.Length * 4 + 4 + payload.Length];

            buffer[i++] = (byte)(baudrate >> 24);
            buffer[i++] = (byte)(baudrate >> 16);
            buffer[i++] = (byte)(baudrate >> 8);
            buffer[i++] = (byte)(baudrate);
            buffer[i++] = (byte)(interbyte_us >> 24);
            buffer[i++] = (byte)(interbyte_us >> 16);
            buffer[i++] = (byte)(interbyte_us >> 8);
            buffer[i++] = (byte)(interbyte_us);

            // STOP_BIT
            buffer[i++] = 0;
            // Parity
            buffer[i++] = 0;
            // Allow_tx_by_ISR
            buffer[i++] = 0;

            buffer[i++] = (byte)(initPattern.Length);
            foreach (var time in initPattern)
            {
                buffer[i++] = (byte)(time >> 24);
                buffer[i++] = (byte)(time >> 16);
                buffer[i++] = (byte)(time >> 8);
                buffer[i++] = (byte)(time);
            }

            buffer[i++] = 0;
            buffer[i++] = 0;
            buffer[i++] = (byte)(payload.Length >> 8);
            buffer[i++] = (byte)(payload.Length);

            Array.Copy(payload, 0, buffer, i, payload.Length);

            return SendAndWaitResponse(1,
                cmd, buffer, out _, FTDI_TIMEOUT_MS);
        }

        /// <summary>
        /// Clears the transmit buffer.
        /// </summary>
        public static uint ClearTxBuffer()
        {
            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_CLEAR_TX_BUFFER_cmd
                : CommandResponseByte.UART_GPIO_CLEAR_TX_BUFFER_cmd;
            return SendAndWaitResponse(1, cmd, new byte[1],
                out _, 1000000);
        }

        /// <summary>
        /// Clears the receive buffer.
        /// </summary>
        public static uint ClearRxBuffer()
        {
            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_CLEAR_RX_BUFFER_cmd
                : CommandResponseByte.UART_GPIO_CLEAR_RX_BUFFER_cmd;
            return SendAndWaitResponse(1, cmd, new byte[1],
                out _, 1000000);
        }

        /// <summary>
        /// Sets a configuration value.
        /// </summary>
        /// <param name="parameter">The parameter to set.</param>
        /// <param name="new_value">The new value.</param>
        public static uint SetConfiguration(Parameter parameter, uint new_value)
        {
            var buffer = new byte[8]; // parameter (4 bytes) + new value (4 bytes)
            var parameter_value = (uint)parameter;
            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_WRITE_CONFIG_cmd
                : CommandResponseByte.UART_GPIO_WRITE_CONFIG_cmd;

            Helper.AppendUint32ToByteArray(ref buffer, 0, parameter_value);
            Helper.AppendUint32ToByteArray(ref buffer, 4, new_value);
            return SendAndWaitResponse(1, cmd, buffer, out _, FTDI_TIMEOUT_MS);
        }

        /// <summary>
        /// Gets a configuration value.
        /// </summary>
        /// <param name="parameter">The parameter to retrieve.</param>
        /// <param name="value">A reference to an unsigned integer where the retrieved value will be stored.</param>
        public static uint GetConfiguration(Parameter parameter, out uint value)
        {
            uint rc = (uint)UartMessageErrorCode.ERR_UART_OK;
            var txBuffer = new byte[4];
            var parameter_value = (uint)parameter;
            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_READ_CONFIG_cmd
                : CommandResponseByte.UART_GPIO_READ_CONFIG_cmd;

            value = 0;

            Helper.AppendUint32ToByteArray(ref txBuffer, 0, parameter_value);
            rc = SendAndWaitResponse(1, cmd, txBuffer, out byte[] rx, FTDI_TIMEOUT_MS);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                return rc;
            }

            try
            {
                value = Helper.GetUInt32(rx, 4); // Response from the adaptor
            }
            catch (Exception)
            {
                ErrorDescription = StringTable.Get(19912);
                return (uint)UartMessageErrorCode.ERR_UART_DATA_MALFORMED;
            }

            return (uint)UartMessageErrorCode.ERR_UART_OK;
        }

        /// <summary>
        /// Changes the signal type to be used upon send and receive.
        /// </summary>
        /// <param name="mode">The new mode to use.</param>
        /// <remarks>
        /// The library supports K-Line and GPIO communication. This method is used to switch between the two.
        /// </remarks>
        public static uint SetSignalMode(SIGNAL_MODE mode)
        {
            signalMode = mode;
            return (uint)UartMessageErrorCode.ERR_UART_OK;
        }

        /// <summary>
        /// Sends a message to the ECU.
        /// </summary>
        /// <param name="uartMessage">The message to send.</param>
        public static uint SendMessage(UartMessage uartMessage)
        {
            return SendMessage(uartMessage, FTDI_TIMEOUT_MS);
        }

        /// <summary>
            /// Sends a message to the ECU.
            /// </summary>
            /// <param name="uartMessage">The message to send.</param>
            /// <param name="TxTimeout">Time that the USB stick will try to access KLine to send the data out, if the interval passes with out getting busline the tx will abort.</param>
            public static uint SendMessage(UartMessage uartMessage, uint TxTimeout)
        {
            uint rc = (uint)UartMessageErrorCode.ERR_UART_OK;
            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_SEND_MSG_cmd
                : CommandResponseByte.UART_GPIO_SEND_MSG_cmd;
            var helper = new FrameBuilder();

            switch (uartMessage.Specification)
            {
                case UartMessage.FormatSpecification.Iso14230:
                    rc = SendAndWaitResponse(1, cmd, helper.TranslateIso14230(uartMessage.Payload, 0x00, 0x00,
                        true, false), out _, TxTimeout);
                    break;

                case UartMessage.FormatSpecification.Iso14230_LenAddress:
                    rc = SendAndWaitResponse(1, cmd, helper.TranslateIso14230(uartMessage.Payload, uartMessage.Target,
                        uartMessage.Source, true, true), out _, TxTimeout);
                    break;

                case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                    rc = SendAndWaitResponse(1, cmd, helper.TranslateIso14230(uartMessage.Payload, uartMessage.Target,
                        uartMessage.Source, true, false), out _, TxTimeout);
                    break;

                case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                    rc = SendAndWaitResponse(1, cmd, 
                        helper.TranslateIso14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, false, true), out _, TxTimeout);
                    break;

                case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                    rc = SendAndWaitResponse(1, cmd, 
                        helper.TranslateIso14230(uartMessage.Payload, uartMessage.Target, uartMessage.Source, false, false), out _, TxTimeout);
                    break;

                case UartMessage.FormatSpecification.TurbanSpec:
                    rc = SendAndWaitResponse(1, cmd, helper.TranslateTurbanToDon(uartMessage.Payload), out _, TxTimeout);
                    break;

                case UartMessage.FormatSpecification.RawMessage:
                    rc = SendAndWaitResponse(1, cmd, uartMessage.Payload, out _, TxTimeout);
                    break;

                default:
                    rc = 3;
                    ErrorDescription = StringTable.Get(19952);
                    break;
            }

            return rc;
        }

        /// <summary>
        /// Receives a message from the ECU.
        /// </summary>
        /// <param name="uartMessage">If return code is ERR_UART_OK, it contains the message received.</param>
        /// <param name="formatSpecification">The expected message format to use to interpret the received message.</param>
        /// <param name="timeout">The amount of milliseconds to wait for a response.</param>
        public static uint ReadMessage(out UartMessage uartMessage, UartMessage.FormatSpecification formatSpecification, uint timeout)
        {
            uint rc = (uint)UartMessageErrorCode.ERR_UART_OK;
            uartMessage = new UartMessage(formatSpecification);

            switch (formatSpecification)
            {
                case UartMessage.FormatSpecification.RawMessage:
                    rc = ReadRawBytes(out uartMessage, timeout);
                    break;

                case UartMessage.FormatSpecification.Iso14230:
                case UartMessage.FormatSpecification.Iso14230_NoLenNoAddress:
                case UartMessage.FormatSpecification.Iso14230_LenNoAddress:
                case UartMessage.FormatSpecification.Iso14230_NoLenAddress:
                case UartMessage.FormatSpecification.Iso14230_LenAddress:
                    rc = ReadIso(out uartMessage, timeout);
                    break;

                case UartMessage.FormatSpecification.TurbanSpec:
                    rc = ReadTurban(out uartMessage, timeout);
                    break;

                default:
                    rc = (uint)UartMessageErrorCode.ERR_UART_NOT_IMPLEMENTED;
                    ErrorDescription = StringTable.Get(19758);
                    break;
            }

            rxQueue.Clear();
            return rc;
        }

        private static uint ReadIso(out UartMessage message, uint timeout)
        {
            uint rc = (uint)UartMessageErrorCode.ERR_UART_OK;

            message = new UartMessage(UartMessage.FormatSpecification.Iso14230);

            rc = ReadFromRxQueue(1, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                ErrorDescription = StringTable.Get(19787) + ErrorDescription;
                rxQueue.Clear();
                return rc;
            }

            byte fbyte = rxQueue.Dequeue();
            int format = fbyte >> 6;
            int len = fbyte & 0x3F;

            if (0x01 == format)
            {
                ErrorDescription = StringTable.Get(19810);
                return (uint)UartMessageErrorCode.ERR_UART_RX_BAD_FBYTE;
            }

            if (0x00 != format)
            {
                rc = ReadFromRxQueue(2, timeout);
                if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
                {
                    ErrorDescription = StringTable.Get(19591) + ErrorDescription;
                    rxQueue.Clear();
                    return rc;
                }

                message.Target = rxQueue.Dequeue();
                message.Source = rxQueue.Dequeue();
            }
            else
            {
                message.Target = 0x00;
                message.Source = 0x00;
            }

            int payloadLen = 0;

            if (0x00 == len)
            {
                rc = ReadFromRxQueue(1, timeout);
                if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
                {
                    ErrorDescription = StringTable.Get(19638) + ErrorDescription;
                    rxQueue.Clear();
                    return rc;
                }

                payloadLen = rxQueue.Dequeue();
            }
            else
            {
                payloadLen = len;
            }

            rc = ReadFromRxQueue((uint)payloadLen, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                ErrorDescription = StringTable.Get(19689) + ErrorDescription;
                rxQueue.Clear();
                return rc;
            }

            message.Payload = new byte[payloadLen];
            for (int i = 0; i < message.Payload.Length; i++)
            {
                message.Payload[i] = rxQueue.Dequeue();
            }

            rc = ReadFromRxQueue(1, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                ErrorDescription = StringTable.Get(19460) + ErrorDescription;
                rxQueue.Clear();
                return rc;
            }

            byte cksum = rxQueue.Dequeue();
            byte cksum2 = fbyte;
            cksum2 += message.Target;
            cksum2 += message.Source;
            if (0x00 == len)
            {
                cksum2 += (byte)payloadLen;
            }

            for (int i = 0; i < message.Payload.Length; i++)
            {
                cksum2 += message.Payload[i];
            }

            if (cksum2 != cksum)
            {
                return (uint)UartMessageErrorCode.ERR_UART_BAD_CHECKSUM;
            }

            return (uint)UartMessageErrorCode.ERR_UART_OK;
        }

        private static uint ReadTurban(out UartMessage message, uint timeout)
        {
            uint rc = (uint)UartMessageErrorCode.ERR_UART_OK;

            message = new UartMessage(UartMessage.FormatSpecification.TurbanSpec);
            message.Source = 0x00; // Not used on Turban/DON
            message.Target = 0x00; // Not used on Turban/DON

            rc = ReadFromRxQueue(2, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                ErrorDescription = StringTable.Get(19519) + ErrorDescription;
                rxQueue.Clear();
                return rc;
            }

            int len = (rxQueue.Dequeue() << 8) | rxQueue.Dequeue();

            rc = ReadFromRxQueue((uint)len, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                ErrorDescription = StringTable.Get(19543) + ErrorDescription;
                rxQueue.Clear();
                return rc;
            }

            message.Payload = new byte[len];
            for (int i = 0; i < message.Payload.Length; i++)
            {
                message.Payload[i] = rxQueue.Dequeue();
            }

            rc = ReadFromRxQueue(2, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                ErrorDescription = StringTable.Get(19330) + ErrorDescription;
                rxQueue.Clear();
                return rc;
            }

            ushort cksum = (ushort)((rxQueue.Dequeue() << 8) | rxQueue.Dequeue());
            var crc = new WordTable();
            var cksum2 = crc.ComputeCrc16Ccitt(message.Payload, (ushort)message.Payload.Length, 0);
            if (cksum2 != cksum)
            {
                return (uint)UartMessageErrorCode.ERR_UART_BAD_CHECKSUM;
            }

            return (uint)UartMessageErrorCode.ERR_UART_OK;
        }

        private static uint ReadFromRxQueue(uint bytesToRead, uint timeout)
        {
            uint rc = (uint)UartMessageErrorCode.ERR_UART_OK;

            var sw = new System.Diagnostics.Stopwatch();
            sw.Restart();

            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_READ_MSG_cmd
                : CommandResponseByte.UART_GPIO_READ_MSG_cmd;

            do
            {
                rc = SendAndWaitResponse(1, cmd, new byte[1], out byte[] buffer, timeout);
                if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
                {
                    return rc;
                }

                if (buffer.Length == 0)
                {
                    ErrorDescription = StringTable.Get(19367);
                    rc = (uint)UartMessageErrorCode.ERR_UART_RX_TIMEOUT;
                    if (sw.ElapsedMilliseconds > timeout)
                    {
                        return rc;
                    }
                }
                else
                {
                    foreach (var ch in buffer)
                    {
                        rxQueue.Enqueue(ch);
                    }
                }
            } while (rxQueue.Count < bytesToRead);

            sw.Stop();

            if (rc == (uint)UartMessageErrorCode.ERR_UART_RX_TIMEOUT && rxQueue.Count >= bytesToRead)
            {
                // we have the needed data, clear error code.
                rc = (uint)UartMessageErrorCode.ERR_UART_OK;
            }

            return rc;
        }

        public static uint ReadRawBytes(out UartMessage uartMessage, uint timeout)
        {
            var rc = (uint)UartMessageErrorCode.ERR_UART_OK;
            var cmd = signalMode == SIGNAL_MODE.OverKline
                ? CommandResponseByte.UART_KLINE_READ_MSG_cmd
                : CommandResponseByte.UART_GPIO_READ_MSG_cmd;

            uartMessage = new UartMessage(UartMessage.FormatSpecification.RawMessage);

            rc = SendAndWaitResponse(1, cmd, new byte[1], out byte[] buffer, timeout);
            if (rc != (uint)UartMessageErrorCode.ERR_UART_OK)
            {
                return rc;
            }

            if (buffer.Length == 0)
            {
                ErrorDescription = StringTable.Get(19383);
                return (uint)UartMessageErrorCode.ERR_UART_RX_TIMEOUT;
            }

            foreach (var ch in buffer)
            {
                rxQueue.Enqueue(ch);
            }

            uartMessage.Payload = new byte[rxQueue.Count];
            int i = 0;

            foreach (var ch in rxQueue)
            {
                uartMessage.Payload[i++] = ch;
            }

            rxQueue.Clear();

            return rc;
        }

        /// <summary>
        /// Converts an 8-bit ISO-K line address into a K-line timing pattern.
        /// </summary>
        /// <param name="address_word">The 8-bit ISO-K line address (i.e. 0x10 for ECU adderss 0x10)</param>
        /// <param name="baudrate">The target baudrate </param>
        /// <returns>An array of uints containing the timing pattern</returns>
        /// <remarks>The result should be passed to the method "Initialize"</remarks>
        public static uint[] convert_address_to_pattern(byte address_word, uint baudrate)
        {
            uint[] pattern_uartP = new uint[26];
            uint pattern_item_uintP = 0;
            pattern_item_uintP = 1000000 / baudrate; // 1 bit time in microseconds for requested baudrate
            pattern_uartP[0] = pattern_item_uintP;
            for (int i = 1; i < 18; i++)
            {
                if ((address_word & 0x1) == 0)
                {
                    pattern_uartP[i] = pattern_item_uintP;
                }
                else
                {
                    pattern_uartP[i] = 100 + pattern_item_uintP;
                }
                address_word = (byte)(address_word << 0x1);
            }
            pattern_uartP[18] = 100 + pattern_item_uintP; // stop bit
            return pattern_uartP;
        }
    }
}
