/*
 * Static wrapper that drives one TP2.0 channel through FtdiInterface: each operation packs a small
 * byte request, sends it with the te0010 interface type and a command byte through
 * SendAndWaitResponse, and passes back a Global.ErrorType code as uint. Connect and Disconnect
 * send a setup or close command, then poll the channel-state command until response bytes 2 and 3
 * show the expected state or the timeout runs out. The static IsConnected flag is shared by all
 * methods; the connect, disconnect and state-query paths and a timed-out send update it.
 * Configuration is a parameter id plus a 32-bit value, with helpers that encode T1/T3 timings and
 * overrides. Messages go out with a 4-byte header and come back with a 12-bit length prefix, and
 * failures are recorded through ErrorDescription.
 */
using System;
using System.Diagnostics;
using System.Threading;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware.UCI.Communication
{
    /// <summary>
    /// TP20 Communication.
    /// TP2.0 Channel is used to communicate with the ECU using the proper TP2.0 Protocol
    /// This allow for a physical and a functional communication
    /// </summary>

    public class TP20
    {
        /// <summary>
        /// One flag for the whole process. It is set true when a channel query reports bytes 2 and
        /// 3 as 2/2, and set false on 0/0, after a setup command is accepted, and when SendMessage
        /// times out.
        /// </summary>
        public static bool IsConnected = false;
        /// <summary>
        /// The numeric value becomes the first 32-bit word of a SetConfiguration or
        /// GetConfiguration request. Ids below 0x8000 are general and the 0x804x ids are TP2.0
        /// specific.
        /// </summary>
        public enum Parameter:uint 
        {
            RX_BUFF_SIZE = (uint)0x00, // READ ONLY, max 512 Bytes
            TX_BUFF_SIZE = (uint)0x01, // READ ONLY, max 512 Bytes
            BS = (uint)0x02,// RX only Block Size, Slice size without Control Frame. e.g ISO BS = Number of Consecutive Frames
            TIMEBASE = (uint)0x03,// RX only Timebase, Slide timebase without Control Frame. e.g 25m×25 ms = 625 ms, 127m×25 ms = 3 175 ms
            WAIT_AFT_ACK_TIME = (uint)0x04, // RX only   
            OVERRIDE_T3 = (uint)0x05,
            OVERRIDE_T1 = (uint)0x06,
            /// <summary>
            /// For Simulator 0x01 -> SIMULATOR
            /// Else Same as get_info_param
            /// </summary>
            last_error = (uint)0x07,
            /// <summary>
            /// Same id as last_error, so the device receives an identical request for either name.
            /// </summary>
            DisconnectReason = (uint)0x07,
            // TP2.0 Specific
            T_E = (uint)0x8045, //Read/Write
            T_CTA = (uint)0x8047, //Read/Write
            T_Wait = (uint)0x804B,//Read/Write
            /// <summary>
            /// T1 (0x804C) and T3 (0x804D) are the bounds of the inclusive range check in
            /// Set/GetTiming100MicroSec, so only these two ids pass it.
            /// </summary>
            T1 = (uint)0x804C,//Read/Write
            T3 = (uint)0x804D,//Read/Write
            IDENTIFIER = (uint)0x804E,
            RXIDPASSIVE = (uint)0x804F,
            // names of Initialization (General.SoftwareReset)
            Baudrate = (uint)0x8046, CalibratedNumberOfMiliseconds = (uint)0x8048, T4 = (uint)0x804A,
        }

        /// <summary>
        /// GetDisconnectReason casts the value it reads to this enum and returns the member name. A
        /// value with no member prints as its plain number, for example "7".
        /// </summary>
        private enum TP20_Disconnect_Reason : int
        {
            NA                  =   0x00,
            RX_A8               =    0x01,
            MNT_T1TIMEOUT       =    0x02,
            MNTB_REWINDSN       =    0x03,
            MNCT_CONN_TRIAL     =    0x04,
        }
        /// <summary>
        /// The setter puts the ClassDescription text in front of every message and overwrites the
        /// process-wide Global.ErrorType.LastError. The getter returns that shared text, which
        /// already carries the prefix.
        /// </summary>
        public static string ErrorDescription { get => Global.ErrorType.LastError; set => Global.ErrorType.LastError = Resources.KWPManagerText.ClassDescription + value; }

        /// <summary>
        /// RxId is sent big-endian in request bytes 0-3, blocksize in byte 4, a zero in byte 5,
        /// then targetAddress and applicationType in bytes 6 and 7.
        /// </summary>
        public static uint Connect(byte targetAddress,byte applicationType ,uint RxId, byte blocksize, uint ConnectTimeout)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            // The current state is queried first. A failed query aborts, and an already open
            // channel returns OK without sending a new setup.
            retVal = IsChannelConnected(out bool isStackConnected);

            if (retVal != (uint)Global.ErrorType.OK)
            {
                IsConnected = false;
                return retVal;
            }
            else if (isStackConnected == true)
            {
                IsConnected = true;
                return retVal;
            }

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.SetupChannel;


            // Example: RxId 0x00000300, blocksize 0x0F, target 0x01, type 0x01 gives 00 00 03 00
            // 0F 00 01 01.
            byte[] txData = new byte[8]
            {
                                        (byte)(RxId >> 24),
                                        (byte)(RxId >> 16),
                                        (byte)(RxId >> 8),
                                        (byte)(RxId >> 0),
                                        (byte)(blocksize),
                                        0,
                                        targetAddress,//0x10 tester ECU, 0x01 tester

                                        applicationType//0x01 Normal, 0x03 Flashing
            };
            byte[] RxData;
            retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out RxData, FtdiInterface.DefaultCmdTimeout);

            if (retVal != (uint)Global.ErrorType.OK)
            {
                return retVal;
            }
            else
            {
                // Accepting the setup does not mean the channel is open, so the flag stays false
                // until the polling loop below sees 2/2.
                IsConnected = false;
            }
            // Short pause before the first state poll.
            Thread.Sleep(10);

            Stopwatch watch = new Stopwatch();
            watch.Restart();

            // Each iteration issues a complete command with DefaultCmdTimeout, so the total wait
            // can exceed ConnectTimeout by up to one command. With ConnectTimeout 0 the loop never
            // runs and TimeOut is returned.
            while (watch.ElapsedMilliseconds < ConnectTimeout)
            {
                AID = (int)FtdiInterface.InterfaceType.te0010; 
                CRB = (int)FtdiInterface.CommandResponseByte.IsChannelConnected;


                byte[] isConnectedRxData = new byte[1]
                {
                                                    1
                };
                retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, isConnectedRxData, out RxData, FtdiInterface.DefaultCmdTimeout);
                if (retVal != (uint)Global.ErrorType.OK)
                {
                    return retVal;
                }
                try
                {
                    // A response shorter than 4 bytes throws here, and the catch turns that into
                    // CommunicationException. Any pattern other than 2/2 keeps polling.
                    if (RxData[2] == 2 && RxData[3] == 2)
                    {
                        IsConnected = true;
                        break;
                    }
                }
                catch (Exception)
                {
                    ErrorDescription = "IsConnected Oversizef";
                    return (int)Global.ErrorType.CommunicationException;
                }
            }
            watch.Stop();

            // The result is decided by elapsed time, not by IsConnected, so a 2/2 reply that
            // arrives only after ConnectTimeout has passed is still returned as TimeOut.
            if (watch.ElapsedMilliseconds >= ConnectTimeout)
            {
                ErrorDescription = Resources.KWPManagerText.Err_TimeoutIsConnected;
                return (uint)Global.ErrorType.TimeOut;
            }
            else
            {
                return (uint)Global.ErrorType.OK;
            }
        }

        /// <summary>
        /// Sends CloseChannel with a single byte 1, then polls the channel state until bytes 2 and
        /// 3 read 0/0. Unlike Connect, it does not query the state first.
        /// </summary>
        public static uint Disconnect(uint DisconnectTimeout)
        {

            uint retVal = (uint)Global.ErrorType.OK;

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.CloseChannel;

            byte[] txData = new byte[1]
                             {
                                     1
                             };
            byte[] RxData;
            retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out RxData, FtdiInterface.DefaultCmdTimeout);
            if (retVal != (uint)Global.ErrorType.OK)
            {
                return retVal;
            }

            Thread.Sleep(10);

            Stopwatch watch = new Stopwatch();
            watch.Restart();

            while (watch.ElapsedMilliseconds < DisconnectTimeout)
            {
                AID = (int)FtdiInterface.InterfaceType.te0010;
                CRB = (int)FtdiInterface.CommandResponseByte.IsChannelConnected;

                byte[] isConnectedTxData = new byte[1]
                             {
                                        1
                             };

                retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, isConnectedTxData, out RxData, FtdiInterface.DefaultCmdTimeout);

                if (retVal != (uint)Global.ErrorType.OK)
                {
                    return retVal;
                }
                try
                {
                    // Any reply other than 0/0 keeps the loop polling, and a reply too short to
                    // index ends it through the catch.
                    if (RxData[2] == 0 && RxData[3] == 0)
                    {
                        IsConnected = false;
                        break;
                    }
                }
                catch (Exception)
                {
                    ErrorDescription = "IsConnected Oversizef";
                    return (int)Global.ErrorType.CommunicationException;
                }
            }
            watch.Stop();

            // This path returns CommandTimeout, whereas Connect returns TimeOut for the same
            // situation.
            if (watch.ElapsedMilliseconds >= DisconnectTimeout)
            {
                ErrorDescription = Resources.KWPManagerText.Err_TimeoutIsDisConnected;
                return (uint)Global.ErrorType.CommandTimeout;
            }
            else
            {
                return (uint)Global.ErrorType.OK;
            }
        }


        /// <summary>
        /// Check if TP20 communication is stacked
        /// </summary>
        /// <param name="isStackConnected"></param>
        /// <returns></returns>
        public static uint IsChannelConnected(out bool isStackConnected)
        {
            // Sends the same one-byte query that the Connect and Disconnect loops use and reads
            // the state from response bytes 2 and 3.
            uint retVal = (uint)Global.ErrorType.OK;
            isStackConnected = false;

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.IsChannelConnected;

            byte[] isConnectedTxData = new byte[1]
                         {
                                    1
                         };
            byte[] RxData;
            retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, isConnectedTxData, out RxData, FtdiInterface.DefaultCmdTimeout);
            if (retVal != (uint)Global.ErrorType.OK)
            {
                return retVal;
            }
            try
            {
                if (RxData[2] == 2 && RxData[3] == 2)
                {
                    bool IsCh1Connected = true;
                    IsConnected = IsCh1Connected;
                    isStackConnected = IsCh1Connected;
                }
                // When the reply is neither 2/2 nor 0/0, IsConnected keeps its old value,
                // isStackConnected stays false and OK is returned. Connect then treats the channel
                // as closed and sends a setup.
                if (RxData[2] == 0 && RxData[3] == 0)
                {
                    bool IsCh1Connected = false;
                    IsConnected = IsCh1Connected;
                    isStackConnected = IsCh1Connected;
                }
            }
            catch (Exception)
            {
                ErrorDescription = "IsChannelConnected was not able to decode the response";
                return (int)Global.ErrorType.CommunicationException;
            }
            return retVal;
        }
        
        /// <summary>
        /// Clear the TP20 TX buffer. 
        /// </summary>
        /// <returns></returns>
        public static uint ClearTxBuffer()
        {
            // Sends a single zero byte and discards the response data, so the caller only gets the
            // transport status.
            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.ClearTxBuffer;

            byte[] TxData = new byte[1]
                         {
                                    0
                         };
            return FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, TxData, out byte[] RxData, FtdiInterface.DefaultCmdTimeout);
        }

        /// <summary>
        /// Clear the TP20 RX buffer 
        /// </summary>
        /// <returns></returns>
        public static uint ClearRxBuffer()
        {
            // Same request shape as ClearTxBuffer, only with the ClearRxBuffer command byte.
            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.ClearRxBuffer;

            byte[] TxData = new byte[1]
                         {
                                    0
                         };
            return FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, TxData, out byte[] RxData, FtdiInterface.DefaultCmdTimeout);
        }
        public static uint SetConfiguration(Parameter MyParameter, uint value)
        {
            // The request is 8 bytes: the parameter id goes at offset 0 and the value at offset 4,
            // written by Helper.AppendUint32ToByteArray.
            byte[] txData = new byte[8];
            uint StartIdx = 0;

            uint TpParam = (uint)MyParameter;
            Helper.AppendUint32ToByteArray(ref txData, StartIdx, TpParam);
            Helper.AppendUint32ToByteArray(ref txData, StartIdx + 4, value);

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.SetConfiguration;

            // Any response payload is discarded, so only the transport status reaches the caller.
            return FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out byte[] RxData, FtdiInterface.DefaultCmdTimeout);
        }


        public static uint GetConfiguration(Parameter MyParameter, out uint value)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            value = UInt32.MaxValue;

            byte[] txData = new byte[4];
            uint StartIdx = 0;

            uint TpParam = (uint)MyParameter;
            Helper.AppendUint32ToByteArray(ref txData, StartIdx, TpParam);
            value = (uint)Global.ErrorType.OK;

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.GetConfiguration;

            retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out byte[] RxData, FtdiInterface.DefaultCmdTimeout);
            if (retVal != (uint)Global.ErrorType.OK)
            {
                return retVal;
            }
            try
            {
                // The value is read from response offset 4, so a response shorter than 8 bytes
                // throws and ends up as InvalidData.
                value = Helper.GetUInt32(RxData, 4);
                
            }
            catch
            {
                value = UInt32.MaxValue;
                return (uint)Global.ErrorType.InvalidData;
            }
            return ((uint)Global.ErrorType.OK);
        }

        /// <summary>
        /// T1 values are based on internal clock on 100 µs
        /// </summary>
        /// <param name="activated"></param>
        /// <param name="time_ms"></param>
        /// <returns></returns>
        public static uint SetT1Override(bool activated, uint time_ms)
        {
            // Milliseconds are multiplied by 10 to get 100 µs units, and bit 7 marks the override
            // as active. Example: 5 ms gives 50 (0x32), and with activated it becomes 0xB2.
            uint value = time_ms * 10;

            value |= (uint)(activated ? 1<<7 : 0x000);

            return SetConfiguration(Parameter.OVERRIDE_T1, value);
        }
        public static uint SetT3Override(bool activated, uint time_ms)
        {
            // Same encoding as SetT1Override, written to OVERRIDE_T3. Example: 3 ms inactive gives
            // 30.
            uint value = time_ms * 10;

            value |= (uint)(activated ? 1 << 7 : 0x000);

            return SetConfiguration(Parameter.OVERRIDE_T3, value);
        }

        public static uint SetTiming100MicroSec(Parameter targetTiming, uint value)
        {
            uint retVal = (uint)Global.ErrorType.OK;

            // Only T1 and T3 lie in this inclusive range. Any other id is rejected without talking
            // to the device.
            if (targetTiming >= Parameter.T1 && targetTiming <= Parameter.T3)
            {
                // The value is packed into one byte by Convert2TpTimeBase before it is sent.
                retVal = SetConfiguration(targetTiming, Convert2TpTimeBase(value));
            }
            else
            {
                retVal = (uint)Global.ErrorType.ExceptionInvalidParameter;
                ErrorDescription = Resources.KWPManagerText.Err_WrongParameterType + targetTiming.ToString();
            }
            return retVal;
        }
        public static uint GetTiming100MicroSec(Parameter targetTiming, out uint value)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            value = UInt32.MaxValue;

            if (targetTiming >= Parameter.T1 && targetTiming <= Parameter.T3)
            {
                // The decoding below also runs when GetConfiguration fails, so the caller must
                // check retVal before trusting value.
                retVal = GetConfiguration(targetTiming, out value);

                // Bit 7 and above form a power-of-ten exponent, and the low 7 bits form the
                // multiplier. Example: 138 (0x8A) gives exponent 1 and mantissa 10, so value is
                // 100.
                uint TimeBase = value >> 7;
                uint FixValTmp = value & 127;

                value = (uint)(FixValTmp * Math.Pow(10, TimeBase));
            }
            else
            {
                retVal = (uint)Global.ErrorType.ExceptionInvalidParameter;
                ErrorDescription = String.Concat("Configuration parameter:",targetTiming.ToString());
            }
            return retVal;
        }

        //Force A3 - After receiving A3, switch into A5 mode.
        public static uint ForceA3()
        {
            // Sends four zero bytes with the SwitchA3 command and passes back only the status.
            byte[] txData = new byte[4];

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.SwitchA3;

            return FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out byte[] RxData, FtdiInterface.DefaultCmdTimeout);
        }

        //Decrement SN - Sets the sequence number to the previous value. 
        public static uint DecrementSn()
        {
            // Sends four zero bytes with the command byte chosen below and passes back only the
            // status.
            byte[] txData = new byte[4];

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.IncreaseSequenceNr;

            return FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out byte[] RxData, FtdiInterface.DefaultCmdTimeout);
        }


        public static string GetDisconnectReason()
        {
            // The id is read as the raw number 8 cast to Parameter, not as a named member.
            uint retVal = GetConfiguration((Parameter)8, out uint DisconnectReason);
            if (retVal != (uint)Global.ErrorType.OK)
            {
                // On a failed read, the caller gets the error text instead of a reason name.
                // Because of the setter's prefix, += adds the ClassDescription text in front
                // again.
                ErrorDescription += Resources.KWPManagerText.Err_ErrRead;
                return ErrorDescription;
            }
            return ((TP20.TP20_Disconnect_Reason)DisconnectReason).ToString();
        }


        /// <summary>
        /// Sends a message in Isotp mode in an established TP2.0 Channel
        /// </summary>
        /// <param name="tp20Message"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static uint SendMessage(Global.TP20Message tp20Message, uint timeout = 1000)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            uint StartIdx = 0;
            
            // The request is a 4-byte header followed by the payload. A null Payload throws
            // NullReferenceException here, before anything is sent.
            byte[] txData = new byte[2 + 2 + tp20Message.Payload.Length];

            txData[StartIdx++] = (byte)0;//Message Type
            txData[StartIdx++] = (byte)0;//First byte of payload is Service ID
            // Big-endian 16-bit length. Example: a 3-byte payload gives the header 00 00 00 03.
            txData[StartIdx++] = (byte)(tp20Message.Payload.Length >> 8);//Length Information
            txData[StartIdx++] = (byte)(tp20Message.Payload.Length >> 0);//Length Information

            //Copy Payload into Array
            Array.Copy(tp20Message.Payload, 0, txData, StartIdx, tp20Message.Payload.Length);

            int AID = (int)FtdiInterface.InterfaceType.te0010;
            int CRB = (int)FtdiInterface.CommandResponseByte.SendMessageWithTp20;

            // The caller's timeout, not DefaultCmdTimeout, bounds the wait for this command.
            retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, txData, out byte[] RxData, timeout);

            //Check if retVal == timeout.
            //Try to read the Channel connected.
            if (retVal !=(uint)Global.ErrorType.OK)
            {
                // Only a TimeOut appends the disconnect reason, which costs one more device
                // command, and clears IsConnected. Other errors are returned with the flag
                // unchanged.
                if (retVal == (uint)Global.ErrorType.TimeOut)
                {
                    ErrorDescription += Resources.KWPManagerText.Err_TimeoutProblemSendMessageTp20 + GetDisconnectReason();
                    IsConnected = false;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Read a received message in Isotp mode in an established TP2.0 Channel
        /// </summary>
        /// <param name="tp20Message"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static uint ReadMessage(out Global.TP20Message tp20Message, uint timeout = 1000)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            tp20Message = new Global.TP20Message();

            uint DataLength;


            int AID = (int)FtdiInterface.InterfaceType.te0010;
            // Sends an empty request with the blocking-receive command. The reply starts with a
            // 2-byte length field followed by the payload.
            int CRB = (int)FtdiInterface.CommandResponseByte.BlockingReceiveMessageWithTp20;

            Stopwatch watch = new Stopwatch();
            watch.Restart();
            // Each poll uses the full timeout itself, so the total time can reach roughly twice
            // the timeout.
            do
            {
                retVal = FtdiInterface.SendAndWaitResponse(AID, (FtdiInterface.CommandResponseByte)CRB, new byte[0], out byte[] RxData, timeout);

                if (retVal != (uint)Global.ErrorType.OK)
                {
                    return retVal;
                }
                try
                {
                    // Only the low 12 bits count as length. Example: a field of 0x0003 copies
                    // RxData[2..4] into a new 3-byte payload.
                    DataLength = (uint)(Helper.GetUInt16(RxData, 0) & 0x0FFF);

                    if(DataLength == 0)
                    {
                        ErrorDescription = Resources.KWPManagerText.Err_NoMessageReceived;
                        retVal = (uint)Global.ErrorType.ObjectNotFound;
                        // In a do-while, continue jumps to the loop condition, so an empty reply
                        // polls again until the timeout expires. If time runs out, ObjectNotFound
                        // is returned.
                        continue;
                    }

                    tp20Message.Payload = new byte[DataLength];
                    // A reply shorter than 2 + DataLength bytes throws here and is reported as
                    // InvalidData.
                    Array.Copy(RxData, 2, tp20Message.Payload, 0, DataLength);
                }
                catch 
                {
                    ErrorDescription = Resources.KWPManagerText.Err_RetrievedMessageDoNotCorrespondToTp20;
                    retVal = (uint)Global.ErrorType.InvalidData;
                }
                // Any non-empty reply, whether decoded or not, ends the loop after a single pass.
                break;
            } while (watch.ElapsedMilliseconds < timeout);
            watch.Stop();
            return retVal;
        }



        /// <summary>
        /// Wait for a message, skipping 7F xx 78 (response pending) answers
        /// </summary>
        /// <param name="tp20Message"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [Obsolete("This method is obsolete. Use KWPOverTP20 for proper timing management.", false)]
        public static uint ReadMessageWaitFor7F78(out Global.TP20Message tp20Message, uint timeout = 5000u)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            tp20Message = new Global.TP20Message();


            Stopwatch watch = new Stopwatch();
            watch.Start();
            do
            {
                // Each read gets the full timeout, so the overall wait can exceed the timeout
                // passed in.
                retVal = ReadMessage(out tp20Message, timeout);
                if (retVal != (uint)Global.ErrorType.OK)
                {
                    watch.Stop();
                    watch = null;
                    return retVal;
                }
                if (tp20Message.Payload == null)
                {
                    watch.Stop();
                    watch = null;
                    ErrorDescription = Resources.KWPManagerText.Err_TP20PayloadIsNull;
                    return (uint)Global.ErrorType.CommunicationException;
                }

                //expected answer
                if (tp20Message.Payload[0] != (uint)0x7F)
                {
                    watch.Stop();
                    watch = null;
                    return (uint)Global.ErrorType.OK;
                }
                // A 0x7F reply whose third byte is not 0x78 ends with CommunicationException. A
                // 0x7F payload shorter than 3 bytes throws IndexOutOfRangeException, which nothing
                // here catches.
                if (tp20Message.Payload[2] != (uint)0x78)
                {
                    watch.Stop();
                    watch = null;
                    return (uint)Global.ErrorType.CommunicationException;
                }
            } while (watch.ElapsedMilliseconds < timeout);

            // Reached when only pending replies arrived before the timeout. No ErrorDescription is
            // set on this path.
            return (uint)Global.ErrorType.CommunicationException;
        }

        /// <summary>
        /// Divides by 10 up to three times while the mantissa exceeds 63, then stores the exponent
        /// in bits 6-7 and the mantissa in bits 0-5. Example: 500 gives 50 with exponent 1, which
        /// is 0x72, and 1000 gives 10 with exponent 2, which is 0x8A. The remainders are dropped,
        /// so 505 also encodes as 0x72.
        /// </summary>
        static byte Convert2TpTimeBase(uint value)
        {
            int param = 0x0000;
            byte expo = 0;
            uint mantissa = value;

            // Three identical steps bound the exponent at 3. Values above 63999 still leave a
            // mantissa above 63, and those bits overlap the exponent bits.
            if (mantissa > 63)//Change Base
            {
                mantissa /= 10;
                expo += 1;
            }
            if (mantissa > 63)
            {
                mantissa /= 10;
                expo += 1;
            }
            if (mantissa > 63)
            {
                mantissa /= 10;
                expo += 1;
            }

            return (byte)(param | (uint)(expo << 6) | mantissa);
        }


        [Obsolete("This method is obsolete. Call Disconnect with DisconnectTimeout instead.", false)]
        public static uint Disconnect()
        {
            // Passes a fixed 100000 ms (100 s) timeout to the polling overload.
            return Disconnect(100000);
        }

        [Obsolete("This method is obsolete. Call Connect with ConnectTimeout instead.", false)]
        public static uint Connect(byte targetAddress, byte applicationType, uint RxId, byte blocksize)
        {
            // Passes a fixed 100000 ms timeout to the polling Connect.
            return Connect(targetAddress, applicationType, RxId, blocksize, 100000);
        }

        [Obsolete("This method is obsolete. Call SendMessage with Global.TP20Message instead.", false)]
        public static uint SendMessage(Global.IsoTpMessage tp20Message, uint timeout = 1000)
        {
            // Wraps the IsoTp payload in a TP20Message and sends it through the same header path.
            return SendMessage(new Global.TP20Message(tp20Message.Payload), timeout);
        }

        [Obsolete("This method is obsolete. Call ReadMessage with Global.TP20Message instead.", false)]
        public static uint ReadMessage(out Global.IsoTpMessage tp20Message, uint timeout = 1000)
        {
            uint retVal = (uint)Global.ErrorType.OK;
            Global.TP20Message tp20Message2 = new Global.TP20Message();
            // If the read fails, the caller keeps this empty placeholder. On success only its
            // Payload is replaced, with the array read from the device.
            tp20Message = new Global.IsoTpMessage(0, new byte[0], true);

            retVal = ReadMessage(out tp20Message2, timeout);
            if (retVal != (uint)Global.ErrorType.OK)
            {
                return retVal;
            }
            tp20Message.Payload = tp20Message2.Payload;

            return ((uint)Global.ErrorType.OK);
        }
    }
}
