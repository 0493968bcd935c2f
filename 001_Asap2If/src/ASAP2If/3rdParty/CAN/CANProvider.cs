/*
 * Base for CAN drivers: open records the configuration and names the bus, subclasses implement
 * send and onReceive, and this class does logging, busload counting and event dispatch. hasSent
 * records a transmitted frame; receiveThread drains onReceive, logs each frame to CANFrameQueue
 * and passes batches to notifyThread through mNotifyFramesList and mNotifyEvent. notifyThread
 * calls handlers registered under a frame's ID and under uint.MaxValue for every frame. Static
 * helpers convert between payload lengths and DLC codes, between this ID layout and the NI layout,
 * and into display strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Linq;

namespace bravelia.Comm.CAN
{
    public abstract partial class CANProvider : FrameProvider<CANFrame, CANEventArgs>, ICANProvider
    {
        public const uint CAN_STD_ID_MASK = 0x000007FF;		// 11 Bits = 0x7FF
        public const uint CAN_EXT_ID_MASK = 0x1FFFFFFF;     // 29 Bits = 0x1FFFFFFF
        /// <summary>
        /// Keeps the extended flag and the 29 ID bits, clearing bits 29 and 30, including the XCP
        /// 1.5 flag.
        /// </summary>
        public const uint CAN_ID_LIBRARY_VALID_MASK = 0x9FFFFFFF;
        public const uint CAN_EXT_FLAG = 0x80000000; // extended CAN ID
        public const uint CAN_FD_XCP15_FLAG = 0x40000000; // if set, CAN ID is XCP 1.5 type, only used by XCP from 1.5
        public const uint CAN_ID_XCP15_VALID_MASK = CAN_ID_LIBRARY_VALID_MASK | CAN_FD_XCP15_FLAG;

        public const int MAX_DLC = 8;
        public const int MAX_FD_DLC = 64;

        // from ni_canstatus.h
        private const uint NI_CAN_EXT_FLAG = 0x20000000;

        protected CANConfiguration mConfig;
        /// <summary>
        /// Last computed busload, returned between measurement windows.
        /// </summary>
        private double mBitsPerSec;
        private int mMsgPerSec;

        protected CANProvider() : base(MediaType.CAN)
        {
        }

        public virtual bool open(CANConfiguration config)
        {
            mConfig = config;
            // The channel is shown one-based, so channel 0 gives a name ending in 1; the name is
            // written into the caller's configuration object.
            mConfig.BusId = string.Format("{0}/{1}{2}", GetType().Assembly.GetName()?.Name, mType, config.Channel + 1);
            return true;
        }

        public abstract bool isAvailable();

        public abstract int send(uint canID, byte[] data, bool sendAsCAN20 = false);

        /// <summary>
        /// The first call after traffic only starts the window and returns zeros. Later calls
        /// recompute once more than a second has passed and otherwise repeat the last values.
        /// Example: 250000 bits and 500 messages over 2 s give 125000 bits/s and 250 msg/s, after
        /// which the counters restart.
        /// </summary>
        void ICANProvider.getBusload(out double bitsPerSec, out int msgPerSec)
        {
            bitsPerSec = 0.0;
            msgPerSec = 0;

            if (!mIsActivated || mBitsTransferred == 0L)
                return;

            if (mLastBusloadQuery == -1L)
            {
                mLastBusloadQuery = bravelia.Helpers.TimeBase.ElapsedTicks;
                return;
            }
                
            long currentTime = bravelia.Helpers.TimeBase.ElapsedTicks;
            double diffS = (double)(currentTime - mLastBusloadQuery) / Stopwatch.Frequency;
            if (diffS > 1.0)
            {
                mBitsPerSec = (double)mBitsTransferred / diffS;
                mMsgPerSec = (int)Math.Round((double)mMsgTransferred / diffS);
                mMsgTransferred = mBitsTransferred = 0;
                mLastBusloadQuery = currentTime;
            }
            bitsPerSec = mBitsPerSec;
            msgPerSec = mMsgPerSec;
        }

        /// <summary>
        /// Counts the frame for busload, logs it under this provider's bus, and returns the payload
        /// length as the send result.
        /// </summary>
        protected int hasSent(CANFrame frame)
        {
            mMsgTransferred++;
            mBitsTransferred += frame.getRawFrameLength();
            CANFrameQueue.Instance.enqueueFrame(frame, this);
            return frame.Data.Length;
        }

        /// <summary>
        /// A 10-byte payload becomes 12 bytes with two fill bytes. A positive maxDLC sets the
        /// length instead, and one below data.Length leaves data unpadded. Returns the unpadded
        /// length on success and 0 when send reports a different count.
        /// </summary>
        public int sendMsg(uint canID, byte[] data, bool sendAsCAN20, int maxDLC = 0, byte fillbyte = 0)
        {
            byte[] sendData = data;
            int len = getSendMsgLen(data.Length, maxDLC);
            if (len > data.Length)
            {
                sendData = Enumerable.Repeat(fillbyte, len).ToArray();
                Buffer.BlockCopy(data, 0, sendData, 0, data.Length);
            }

            // Bits 29 and 30 are cleared before the ID reaches the driver.
            if (sendData.Length != send(canID & CAN_ID_LIBRARY_VALID_MASK, sendData, sendAsCAN20))
                return 0;

            return data.Length;
        }

        /// <summary>
        /// Drains every pending frame before notifying, counting only frames not flagged as master
        /// frames. When nothing arrived it waits 1 ms; a receive signal or a timeout loops again,
        /// and only a cancel seen during that idle wait ends the thread.
        /// </summary>
        protected internal sealed override void receiveThread()
        {
            WaitHandle[] hArr = new WaitHandle[2] { mCancelEvent, mRxEvent };
            List<CANFrame> frameList = new List<CANFrame>();
            while (true)
            {
                frameList.Clear();
                CANFrame frame;
                while (onReceive(out frame) == 0 && frame != null)
                {
                    frameList.Add(frame);
                    CANFrameQueue.Instance.enqueueFrame(frame, this);
                    if (!frame.IsMasterFrame)
                    {
                        mMsgTransferred++;
                        mBitsTransferred += frame.getRawFrameLength();
                    }
                }
                if (frameList.Count == 0)
                {
                    if (WaitHandle.WaitAny(hArr, 1) != 0)
                        continue;
                    break;
                }

                // first write to log and csv, then notify
                lock (mNotifyFramesList)
                {
                    // Adding and signalling under the same lock as notifyThread's copy-and-reset
                    // keeps a batch from arriving between them without a signal.
                    mNotifyFramesList.AddRange(frameList);
                    mNotifyEvent.Set();
                }
            }
        }

        /// <summary>
        /// WaitAny returns 0 on cancel, which ends the loop. Handlers for the frame's ID run before
        /// those under uint.MaxValue. Exceptions from any handler are swallowed so the rest still
        /// run, and all handlers run while mNotifyHandlerDict is locked.
        /// </summary>
        protected internal sealed override void notifyThread()
        {
            List<CANFrame> framesList = new List<CANFrame>();
            WaitHandle[] hArr = new WaitHandle[2] { mCancelEvent, mNotifyEvent };
            int ret;
            while ((ret = WaitHandle.WaitAny(hArr)) > 0)
            {
                if (ret == 1)
                {
                    lock (mNotifyFramesList)
                    {
                        // Update Frames
                        framesList.Clear();
                        framesList.AddRange(mNotifyFramesList);
                        mNotifyEvent.Reset();
                        mNotifyFramesList.Clear();
                    }

                    lock (mNotifyHandlerDict)
                    {
                        if (mNotifyHandlerDict.Count > 0)
                        {
                            List<EventHandler<CANEventArgs>> eventHandlers;
                            mNotifyHandlerDict.TryGetValue(uint.MaxValue, out eventHandlers);
                            List<EventHandler<CANEventArgs>>
                                eventHandlersById;
                            for (int i = 0; i < framesList.Count; i++)
                            {
                                CANFrame frame = framesList[i];
                                CANEventArgs args = new CANEventArgs(frame);
                                // particular ID
                                if (mNotifyHandlerDict.TryGetValue(frame.ID, out eventHandlersById))
                                    foreach (EventHandler<CANEventArgs> eventHandler in eventHandlersById)
                                        try { eventHandler(this, args); }
                                        catch { }
                                // all frames
                                if (eventHandlers != null)
                                    foreach (EventHandler<CANEventArgs> eventHandler in eventHandlers)
                                        try { eventHandler(this, args); }
                                        catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packs bytes low end first: {0x01, 0x02} gives 0x0201. An empty array gives 0, and beyond
        /// 8 bytes the earliest bytes are shifted out.
        /// </summary>
        public static UInt64 getDataFromArray(Byte[] data)
        {
            UInt64 value = 0;
            for (int i = data.Length - 1; i >= 0; i--)
            {
                value |= data[i];
                if (i > 0)
                    value <<= 8;
            }
            return value;
        }

        /// <summary>
        /// Prints the 29-bit value in hex with (X) for extended IDs: 0x80000123 gives 123(X), and
        /// 0x7FF gives 7FF.
        /// </summary>
        public static string toCANIDString(uint canID)
        {
            return string.Format("{0:X}{1}"
                , canID & CAN_EXT_ID_MASK
                , ((canID & CAN_EXT_FLAG) > 0 ? "(X)" : String.Empty)
                );
        }

        public static string toCANIDPairString(uint canID1, uint canID2)
        {
            return toCANIDString(canID1) + "/" + toCANIDString(canID2);
        }

        /// <summary>
        /// Orders by ID without the extended flag; for equal values the standard ID comes before
        /// the extended one.
        /// </summary>
        public static int CANIDSort(uint a, uint b)
        {
            uint unA = (a & 0x7FFFFFFF);
            uint unB = (b & 0x7FFFFFFF);
            bool aIsExtended = (a & 0x80000000) != 0;
            bool bIsExtended = (b & 0x80000000) != 0;

            int ret = unA.CompareTo(unB);
            if (ret == 0)
                ret = aIsExtended.CompareTo(bIsExtended);

            return ret;
        }

        /// <summary>
        /// Lengths up to 8 are their own code. Lengths from 9 to 64 round up to an FD size code,
        /// e.g. 10 gives 9 (12 bytes) and 33 gives 14 (48 bytes), and lengths above 64 throw.
        /// </summary>
        public static byte lengthToDLC(int length)
        {
            byte dlc = (byte)length;
            if (dlc > MAX_DLC)
            {
                if (length <= 12)
                    dlc = 9;
                else if (length <= 16)
                    dlc = 10;
                else if (length <= 20)
                    dlc = 11;
                else if (length <= 24)
                    dlc = 12;
                else if (length <= 32)
                    dlc = 13;
                else if (length <= 48)
                    dlc = 14;
                else if (length <= MAX_FD_DLC)
                    dlc = 15;
                else
                    throw new NotSupportedException(string.Format("Length {0} is not allowed in a CAN frame.", length));
            }
            return dlc;
        }

        /// <summary>
        /// Inverse of lengthToDLC for codes 0 to 15; codes above 15 throw.
        /// </summary>
        public static byte dlcToLength(byte dlc)
        {
            if (dlc <= MAX_DLC)
                return dlc;

            byte length;
            switch (dlc)
            {
                case 15: length = MAX_FD_DLC; break;
                case 14: length = 48; break;
                case 13: length = 32; break;


                case 12: length = 24; break;
                case 11: length = 20; break;
                case 10: length = 16; break;
                case 9: length = 12; break;
                default: 
                    throw new NotSupportedException(string.Format("Invalid DLC {0} for a CAN Frame", dlc));
            }            
            return length;
        }

        /// <summary>
        /// Rounds a payload up to the next CAN FD frame size, e.g. 13 gives 16 and 49 gives 64; any
        /// payload above 48 yields 64. A positive maxDLC is returned as-is.
        /// </summary>
        public static int getSendMsgLen(int payloadSize, int maxDLC = 0)
        {
            if (maxDLC > 0)
                return maxDLC;

            int len = payloadSize;
            if (payloadSize > MAX_DLC)
            {
                if (payloadSize > 48)
                    len = MAX_FD_DLC;
                else if (payloadSize > 32)
                    len = 48;
                else if (payloadSize > 24)
                    len = 32;
                else if (payloadSize > 20)
                    len = 24;
                else if (payloadSize > 16)
                    len = 20;
                else if (payloadSize > 12)
                    len = 16;
                else
                    len = 12;
            }
            return len;
        }

        /// <summary>
        /// Moves the extended flag from bit 31 to bit 29: 0x80000123 becomes 0x20000123.
        /// </summary>
        public static uint ToNICANId(uint id)
        {
            return (((id & CAN_EXT_FLAG) > 0 ? id | NI_CAN_EXT_FLAG : id) & 0x7FFFFFFF);
        }

        /// <summary>
        /// Inverse: 0x20000123 gives 0xA0000123, then the mask clears bit 29, leaving 0x80000123.
        /// </summary>
        public static uint FromNICANId(uint id)
        {
            return (((id & NI_CAN_EXT_FLAG) > 0 ? id | CAN_EXT_FLAG : id) & CAN_ID_XCP15_VALID_MASK);
        }

        /// <summary>
        /// Extended IDs may use only the low 29 bits below the flag, so an ID with bit 29 or 30 set
        /// is invalid; a standard ID must be at most 0x7FF.
        /// </summary>
        public static bool IsCANIdValid(uint id)
        {
            if ((CAN_EXT_FLAG & id) > 0)
            { 
                if ((id & 0x7FFFFFFF) > CAN_EXT_ID_MASK)
                    return false;
            }
            else if (id > CAN_STD_ID_MASK)
                return false;
            return true;
        }

        public IEnumerable<object> GetAvilableHardware()
        {
            return GetAvailableHardware(MediaType.CAN);
        }

        /// <summary>
        /// Gives the bus name once open has run, otherwise the assembly name.
        /// </summary>
        public override string ToString()
        {
            return mConfig?.BusId ?? GetType().Assembly.GetName()?.Name;
        }

        public override void Dispose()
        {
            stop();
            close();
            base.Dispose();
        }
    }



    public class CANConfigException : ApplicationException
    {
        public readonly string HardwareId;
        public CANConfigException(string hardwareId, string message) : base(message)
        {
            HardwareId = hardwareId;
        }
    }

    public class CANEventArgs : EventArgs
    {
        public readonly CANFrame Frame;
        public CANEventArgs(CANFrame frame)
        {
            Frame = frame;
        }
    }
}
