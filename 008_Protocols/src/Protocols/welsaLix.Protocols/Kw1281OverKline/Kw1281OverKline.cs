/*
 * Runs a block-based diagnostic exchange with one ECU over a K-line UART. FiveBaudInit sends the
 * ECU address at a slow rate and switches to 10400 baud. It then reads a 0x55 sync byte and a
 * two-byte keyword and answers with a complement byte. After that, TransmitPayload and
 * ReceivePayload send and read framed blocks of length, block counter, payload and end byte. One
 * side sends each byte and the other answers with its bitwise complement. Both block methods share
 * BlockCounter and advance it after each successful block, so blocks must be sent and received in
 * the order the ECU expects. Failures store a message that GetErrorDescription returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;

namespace welsaLix.Protocols
{
   /// <summary>
   /// Holds the session state (block counter and last error) for a single ECU, so one instance
   /// should be used per connection and not shared between sessions.
   /// </summary>
   public class Kw1281OverKline
    {
        /// <summary>
        /// Service codes are sent as the first payload byte of a block; only Acknowledge and
        /// DiagnoseEnd are sent by the code shown.
        /// </summary>
        public enum Kw1281DiagnosticService : byte
        {
            ReadControlUnitIdentification = 0x00,
            ReadRam = 0x01,
            ReadRom = 0x03,
            BasicSettingNext = 0x04,
            EraseErrorMemory = 0x05,
            DiagnoseEnd = 0x06,
            ReadErrorMemory = 0x07,
            ReadAdcChannel = 0x08,
            Acknowledge = 0x09,
            NoAcknowledge = 0x0A,
            ReadControlUnitSpecificAddress = 0x0B,
            ParameterCoding = 0x10,
            InitiateBasicSetting = 0x11,
            ReadMeasuringBlocks = 0x12,
            E2pRead = 0x19,
            E2pWrite = 0x1A,
            ReadAdaptation = 0x21,
            TestAdaptation = 0x22,
            InitiateNormalizedBasicSetting = 0x28,
            ReadNormalizedMeasuringBlocks = 0x29,
            StoreAdaptatione = 0x2A,
            LoginRequest = 0x2B
        }

        private static readonly uint UartX = (uint)Global.Interface.Interface1;
        /// <summary>
        /// Rate the UART is switched to once the slow address byte has been sent in FiveBaudInit.
        /// </summary>
        private static readonly uint BaudRate = 10400;
        private static readonly byte InitialBlockCounter = 0x01;

        private string LastErrorDescription = String.Empty;
        /// <summary>
        /// Must equal the counter the ECU puts in its next block; it rises by one after every good
        /// block in either direction and, being a byte, wraps from 255 to 0.
        /// </summary>
        private byte BlockCounter = InitialBlockCounter;

        public byte EcuIdentifier { get; private set; }

        /// <summary>
        /// The stored number becomes the address byte sent during FiveBaudInit.
        /// </summary>
        public Kw1281OverKline(byte EcuNumber)
        {
            this.EcuIdentifier = EcuNumber;
        }

        /// <summary>
        /// LastErrorDescription is only written on failure paths, so after a later success it may
        /// still hold an older message; UART failures in FiveBaudInit return false without setting
        /// it.
        /// </summary>
        public string GetErrorDescription()
        {
            return ("DemKW1281 " + LastErrorDescription);
        }

        /// <summary>
        /// Polls ReadRawBytes until one read succeeds or toMS elapses; only the first byte of that
        /// read is kept and any further bytes it carried are dropped. On timeout it returns false
        /// with rxRawByte left at 0.
        /// </summary>
        private bool ReceiveRawByte(out byte rxRawByte, uint toMS = 500)
        {
            bool Result = false;
            Stopwatch stopWatch = new Stopwatch();
            UartMessage uartMessage = new UartMessage(UartMessage.FormatSpecification.PayloadOnly);

            stopWatch.Start();
            rxRawByte = 0; //Initialize a known value of byte before starting

            do
            {
                if (UART_KLINE.ReadRawBytes(out uartMessage, toMS) == 0)
                {
                    rxRawByte = uartMessage.Payload[0];
                    Result = true;
                    break;
                }
            } while (stopWatch.Elapsed.TotalMilliseconds < toMS);

            stopWatch.Reset();

            return Result;
        }

        /// <summary>
        /// Keeps adding every read payload until the total equals rxByteCount exactly, returning 0
        /// then, or 1 on timeout; the out array holds whatever arrived, which may be partial.
        /// </summary>
        private int ReceiveRawByteBuffer(out byte[] rxRawByteBuffer, int rxByteCount = 1, uint toMS = 500)
        {
            int Result = 1;
            List<byte> rxByteBuffer = new List<byte>();
            Stopwatch stopWatch = new Stopwatch();
            UartMessage uartMessage = new UartMessage(UartMessage.FormatSpecification.PayloadOnly);

            //Start Timeout timer
            stopWatch.Start();

            //Check until buffer fills up, indicating success or timed out, exiting zero-initialized buffer
            do
            {
                //Check if Receive Bytes
                if (UART_KLINE.ReadRawBytes(out uartMessage, toMS) == 0)
                {
                    //Buffer received correctly
                    rxByteBuffer.AddRange(uartMessage.Payload);
                }

                //Test for completion of request
                if (rxByteBuffer.Count == rxByteCount)
                {
                    //Exit, Success
                    Result = 0;
                    break;
                }

            } while (stopWatch.Elapsed.TotalMilliseconds < toMS);

            //Stop Timeout Timer
            stopWatch.Reset();

            //Return result
            rxRawByteBuffer = rxByteBuffer.ToArray();
            return Result;
        }

        /// <summary>
        /// Both buffers are cleared before every send, so a following ReceiveRawByte only sees
        /// bytes that arrive after this byte went out.
        /// </summary>
        private bool TransmitRawByte(byte txRawByte)
        {
            //Clear Tx Buffer
            if (UART_KLINE.ClearTxBuffer() != 0)
            {
                return false;
            }

            //Clear Rx Buffer
            if (UART_KLINE.ClearRxBuffer() != 0)
            {
                return false;
            }

            //Send Byte
            UartMessage uartMessage = new UartMessage(UartMessage.FormatSpecification.PayloadOnly)
            { Payload = new byte[1] { txRawByte } };
            if (UART_KLINE.SendMessage(uartMessage) != 0)
            {
                return false;
            }

            //Return success
            return true;
        }

        /// <summary>
        /// The first byte gives how many bytes follow: counter, payload and end byte. For a length
        /// of 5 it reads counter, three payload bytes and an end byte, sends complements for the
        /// first four, and returns the three payload bytes.
        /// </summary>
        public bool ReceivePayload(out byte[] rxPayload)
        {
            byte[] messageBuffer = new byte[1];
            rxPayload = new byte[0];
            byte payloadLength = 0;

            //Receive Block Length Byte (Metadata)
            if (!ReceiveRawByte(out payloadLength))
            {
                LastErrorDescription = "Failed at receiving blockLength.";
                return false;
            }

            //Send Complement Byte
            if (!TransmitRawByte((byte)~payloadLength))
            {
                LastErrorDescription = "Failed at transmitting complement blockLength.";
                return false;
            }

            //Resize Message buffer to received length
            messageBuffer = new byte[payloadLength];

            //Receive Remaining [Metadata_RXBLOCKCOUNTER PAYLOAD... METADATA_RXPAYLOADEND]
            for (int i = 0; i < payloadLength; i += 1)
            {
                //Receive Single Raw RX Bytes
                if (!ReceiveRawByte(out messageBuffer[i]))
                {
                    LastErrorDescription = string.Format("Failed at receiving rxByteBlockIndex: {0} and blockLength: {1}.", i, payloadLength);
                    return false;
                }
                //Transmit Single Complement TX Byte
                if (i < (payloadLength - 1))
                {
                    // The final byte, the block end, gets no complement reply.
                    if (!TransmitRawByte((byte)~messageBuffer[i]))
                    {
                        LastErrorDescription = string.Format("Failed at transmitting complement rxByteBlockIndex: {0} and blockLength: {1}.", i, payloadLength);
                        return false;
                    }
                }
            }

            //Check Block Counter
            if (messageBuffer[0] != BlockCounter)
            {
                // On mismatch the counter is not advanced and the block is rejected. On a match it
                // is incremented so the next transmitted block carries the following value.
                LastErrorDescription = string.Format("RxBlockCounter: {0} does not match TxBlockCounter: {1}.", messageBuffer[0], BlockCounter);
                return false;
            }
            else
            {
                //Increment Block Counter
                BlockCounter++;
            }

            //Check Payload length, remove Block Counter and Block End
            rxPayload = messageBuffer.Skip(1).Take(payloadLength - 2).ToArray();

            //Return success
            return true;
        }

        /// <summary>
        /// The length byte is payload length plus 2 and the loop sends that many bytes (length,
        /// counter, payload), each followed by a complement check. For Acknowledge this gives {3,
        /// counter, 0x09}, then the 0x03 end byte, which gets no complement reply.
        /// </summary>
        public bool TransmitPayload(byte[] txPayload)
        {
            List<byte> txMessage = new List<byte>()
            {
                (byte)(txPayload.Length + 2), //Message length index 0 = meta
                BlockCounter //Block counter index 1 = meta
            };

            //Append Payload to Block
            txMessage.AddRange(txPayload);

            //Transmit Payload - Format of { MessageBlockLength, BlockCounter, Payload[0], Payload[1], ... etc }
            for (int i = 0; i < txMessage[0]; i += 1)
            {
                //Transmit Single Raw TX Byte
                if (!TransmitRawByte(txMessage[i]))
                {
                    LastErrorDescription = string.Format("Failed at transmitting rxByteBlockIndex: {0} and blockLength: {1}.", i, txMessage[0]);
                    return false;
                }
                byte rxByte;
                //Receive Single Complement RX Byte
                if (!ReceiveRawByte(out rxByte))
                {
                    LastErrorDescription = string.Format("Failed at receiving rxByteBlockIndex: {0} and blockLength: {1}.", i, txMessage[0]);
                    return false;
                }
                //Check complement
                if (rxByte != (byte)~txMessage[i])
                {
                    LastErrorDescription = string.Format("Failed at receiving complement for rxByteBlockIndex: {0} and blockLength: {1}.", i, txMessage[0]);
                    return false;
                }
            }

            //Send End of message
            if (!TransmitRawByte(0x03))
            {
                LastErrorDescription = "Failed at transmitting MessageBlockEnd.";
                return false;
            }

            //Increment Block Counter
            BlockCounter++;

            //Return success
            return true;
        }

        /// <summary>
        /// Calls must start here before any block exchange. The address is sent after a 300 ms
        /// pause, and the code waits 500 ms for it to finish at the slow rate. It then restores
        /// 10400 baud, waits 5 ms and reads the three-byte reply within 500 ms.
        /// </summary>
        public bool FiveBaudInit(out UInt16 KeyWord)
        {
            UartMessage uartMessage = new UartMessage(UartMessage.FormatSpecification.PayloadOnly);
            KeyWord = 0;

            //Initialize UART to 5-baud INIT ECU Address
            if (UART_KLINE.Initialize(UartX, 0, new uint[1] { 0x97 }) != 0)
            {
                return false;
            }

            //Sleep 300ms
            Thread.Sleep(300);

            //Transmit 5-baud encoded ECU address
            byte xorBit = (byte)((0x01 & ~(EcuIdentifier % 0x02)) << 2);
            uartMessage.Payload = new byte[1] { (byte)(EcuIdentifier | xorBit) };
            if (UART_KLINE.SendMessage(uartMessage) != 0)
            {
                return false;
            }

            //Sleep 5-baud EcuAddress tX + Stop bit time
            Thread.Sleep(500);

            //Restore Baudrate
            if (UART_KLINE.SetConfiguration(UART_KLINE.Parameter.BAUD, BaudRate) != 0)
            {
                return false;
            }

            //Allow time for UART adapter to restore
            Thread.Sleep(5);

            //Receive InitializationByte, KeyWord (0x55, xx, xx)
            byte[] rxKwBytes;
            // All three bytes (sync, keyword low, keyword high) must arrive together in this
            // window or initialization fails.
            if ((ReceiveRawByteBuffer(out rxKwBytes, 3, 500)) != 0)
            {
                LastErrorDescription = "Failed at receiving KeyWord";
                return false;
            }

            //Verify
            byte initializationByte = rxKwBytes[0];
            byte keyWordLSB = rxKwBytes[1];
            byte keyWordMSB = rxKwBytes[2];
            if (initializationByte != 0x55)
            {
                LastErrorDescription = string.Format("Failed initialization byte was 0x{0} should be 0x55", initializationByte);
                return false;
            }

            //Set Keyword Output
            KeyWord = (UInt16)((keyWordMSB << 8) | keyWordLSB);

            //Send complement, to acknowledge receipt of 5-baud message. No metadata.
            return TransmitRawByte((byte)~keyWordMSB);

        }

        /// <summary>
        /// Sends a one-byte block containing only the Acknowledge service code and uses the current
        /// counter; no reply block is read here.
        /// </summary>
        public bool Acknowledge()
        {
            byte[] data = new byte[1] { (byte)Kw1281DiagnosticService.Acknowledge };
            return TransmitPayload(data);
        }

        /// <summary>
        /// End Diagnose
        /// </summary>
        public bool DiagnoseEnd()
        {
            // The ECU's reply, if any, is not read; the caller must call ReceivePayload if one is
            // expected.
            byte[] data = new byte[1] { (byte)Kw1281DiagnosticService.DiagnoseEnd };
            return TransmitPayload(data);
        }
    }
}
