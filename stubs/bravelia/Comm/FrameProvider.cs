// Stands in for bravelia.Comm.FrameProvider<TFrame,TArgs> (the library's bus provider base: receive/notify threads, client registry), written from CANProvider, LINProvider and welsaLixCAN.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace bravelia.Comm
{
    public abstract class FrameProvider<TFrame, TArgs> : IFrameProvider<TArgs>
        where TFrame : Frame
        where TArgs : EventArgs
    {
        static int mNextBusID;

        protected MediaType mType;
        protected bool mIsActivated;
        protected long mBitsTransferred;
        protected long mMsgTransferred;
        protected long mLastBusloadQuery = -1;

        /// <summary>set by stop(): ends the receive and notify threads</summary>
        protected ManualResetEvent mCancelEvent = new ManualResetEvent(false);
        /// <summary>a driver sets it when frames are waiting to be read by onReceive</summary>
        protected AutoResetEvent mRxEvent = new AutoResetEvent(false);
        /// <summary>set by the receive thread when frames wait in mNotifyFramesList</summary>
        protected EventWaitHandle mNotifyEvent = new AutoResetEvent(false);
        protected List<TFrame> mNotifyFramesList = new List<TFrame>();
        /// <summary>handlers per ID; the key for all IDs is uint.MaxValue (CAN) or 0xFF (LIN)</summary>
        protected Dictionary<uint, List<EventHandler<TArgs>>> mNotifyHandlerDict = new Dictionary<uint, List<EventHandler<TArgs>>>();

        Thread mReceiveThread;
        Thread mNotifyThread;

        protected FrameProvider(MediaType type)
        {
            mType = type;
            UniqueBusID = Interlocked.Increment(ref mNextBusID);
        }

        public int UniqueBusID { get; private set; }

        /// <summary>reads the frames from the hardware, hands them on to the notify thread until mCancelEvent</summary>
        protected internal abstract void receiveThread();

        /// <summary>calls the registered clients for the frames in mNotifyFramesList until mCancelEvent</summary>
        protected internal abstract void notifyThread();

        /// <summary>reads one frame; 0 and a frame if one was read</summary>
        public abstract int onReceive(out TFrame frame);

        uint AllIDsKey
        {
            get { return mType == MediaType.LIN ? 0xFFu : uint.MaxValue; }
        }

        public void registerClient(EventHandler<TArgs> handler)
        {
            registerClient(AllIDsKey, handler);
        }

        public void registerClient(uint Id, EventHandler<TArgs> handler)
        {
            lock (mNotifyHandlerDict)
            {
                List<EventHandler<TArgs>> handlers;
                if (!mNotifyHandlerDict.TryGetValue(Id, out handlers))
                    mNotifyHandlerDict[Id] = handlers = new List<EventHandler<TArgs>>();
                if (!handlers.Contains(handler))
                    handlers.Add(handler);
            }
        }

        public void registerClient(IEnumerable<uint> Ids, EventHandler<TArgs> handler)
        {
            foreach (uint id in Ids)
                registerClient(id, handler);
        }

        public void unregisterClient(EventHandler<TArgs> handler)
        {
            lock (mNotifyHandlerDict)
            {
                foreach (uint id in mNotifyHandlerDict.Keys.ToList())
                {
                    List<EventHandler<TArgs>> handlers = mNotifyHandlerDict[id];
                    handlers.RemoveAll(h => h == handler);
                    if (handlers.Count == 0)
                        mNotifyHandlerDict.Remove(id);
                }
            }
        }

        /// <summary>number of registered clients (handlers)</summary>
        public int ClientCount
        {
            get
            {
                lock (mNotifyHandlerDict)
                {
                    return mNotifyHandlerDict.Values.SelectMany(l => l).Distinct().Count();
                }
            }
        }

        /// <summary>releases the hardware; a driver overrides it</summary>
        public virtual void close()
        {
        }

        /// <summary>the hardware this provider serves for the media type: the provider itself</summary>
        public virtual IEnumerable<object> GetAvailableHardware(MediaType type)
        {
            return type == mType ? new object[] { this } : new object[0];
        }

        /// <summary>starts the receive and notify threads</summary>
        protected void start()
        {
            if (mIsActivated)
                return;
            mCancelEvent.Reset();
            mNotifyEvent.Reset();
            mLastBusloadQuery = -1;
            mMsgTransferred = mBitsTransferred = 0;
            mNotifyThread = new Thread(notifyThread) { IsBackground = true, Name = mType + " notify" };
            mReceiveThread = new Thread(receiveThread) { IsBackground = true, Name = mType + " receive" };
            mIsActivated = true;
            mNotifyThread.Start();
            mReceiveThread.Start();
        }

        /// <summary>ends the receive and notify threads</summary>
        protected void stop()
        {
            if (!mIsActivated)
                return;
            mIsActivated = false;
            mCancelEvent.Set();
            foreach (Thread t in new Thread[] { mReceiveThread, mNotifyThread })
                if (t != null && t != Thread.CurrentThread)
                    t.Join();
            mReceiveThread = mNotifyThread = null;
        }

        public virtual void Dispose()
        {
            stop();
            close();
        }
    }
}
