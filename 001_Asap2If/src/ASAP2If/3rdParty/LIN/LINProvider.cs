/*
 * Base for LIN drivers with the same shape as CANProvider: open names the bus, subclasses
 * implement send and onReceive, receiveThread logs frames to LINFrameQueue and batches them, and
 * notifyThread dispatches batches to registered handlers. Only message counts are kept, and no bit
 * totals are added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace bravelia.Comm.LIN
{
    public abstract partial class LINProvider : FrameProvider<LINFrame, LINEventArgs>, ILINProvider
    {
        protected LINConfiguration mConfig;


        protected LINProvider() : base(MediaType.LIN)
        {
        }

        public virtual bool open(LINConfiguration config)
        {
            mConfig = config;
            // The channel is shown one-based, and the name is written into the caller's
            // configuration object.
            mConfig.BusId = string.Format("{0}/{1}{2}", GetType().Assembly.GetName()?.Name, mType, config.Channel + 1);
            return true;
        }

        public abstract bool isAvailable();

        public abstract int send(byte id, byte[] data);

        /// <summary>
        /// Counts the message and logs it; no bit length is added, unlike the CAN version.
        /// </summary>
        protected int hasSent(LINFrame frame)
        {
            mMsgTransferred++;
            LINFrameQueue.Instance.enqueueFrame(frame, this);
            return frame.Data.Length;
        }

        /// <summary>
        /// Drains pending frames, counting only those not flagged as master frames. With nothing
        /// received it waits 1 ms on the cancel event alone and returns once that event is set.
        /// </summary>
        protected internal sealed override void receiveThread()
        {
            List<LINFrame> frameList = new List<LINFrame>();
            while (true)
            {
                frameList.Clear();
                LINFrame frame;
                while (onReceive(out frame) == 0 && frame != null)
                {
                    LINFrameQueue.Instance.enqueueFrame(frame, this);
                    if (!frame.IsMasterFrame)
                        mMsgTransferred++;
                    frameList.Add(frame);
                }
                if (frameList.Count == 0)
                {
                    if (mCancelEvent.WaitOne(1))
                        return;
                    continue;
                }

                // first write to log and csv, then notify
                lock (mNotifyFramesList)
                {
                    // The list is shared with notifyThread, so it is only touched under its lock.
                    mNotifyFramesList.AddRange(frameList);
                    mNotifyEvent.Set();
                }
            }
        }

        /// <summary>
        /// Ends when WaitAny returns 0 for the cancel event. Handlers under key 0xFF run for every
        /// frame before those under the frame's ID, and exceptions thrown by handlers are swallowed
        /// so the rest still run.
        /// </summary>
        protected internal sealed override void notifyThread()
        {
            List<LINFrame> framesList = new List<LINFrame>();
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
                        mNotifyFramesList.Clear();
                    }

                    lock (mNotifyHandlerDict)
                    {
                        List<EventHandler<LINEventArgs>> eventHandlers;
                        mNotifyHandlerDict.TryGetValue((uint)0x000000FF, out eventHandlers);
                        List<EventHandler<LINEventArgs>> 
                            eventHandlersById;
                        for (int i = 0; i < framesList.Count; i++)
                        {
                            LINFrame frame = framesList[i];
                            LINEventArgs args = new LINEventArgs(frame);
                            // all frames
                            if (eventHandlers != null)
                                foreach (EventHandler<LINEventArgs> eventHandler in eventHandlers)
                                    try { eventHandler(this, args); }
                                    catch { }
                            // particular ID
                            if (mNotifyHandlerDict.TryGetValue(frame.ID, out eventHandlersById))
                                foreach (EventHandler<LINEventArgs> eventHandler in eventHandlersById)
                                    try { eventHandler(this, args); }
                                    catch { }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Uppercase hex without padding: 0x0A gives A.
        /// </summary>
        public static string toLINIDString(byte id)
        {
            return id.ToString("X");
        }

        public IEnumerable<object> GetAvilableHardware()
        {
            return GetAvailableHardware(MediaType.LIN);
        }

        /// <summary>
        /// Gives the bus name once open has run, otherwise the assembly name.
        /// </summary>
        public override string ToString()
        {
            return mConfig?.BusId ?? GetType().Assembly.GetName()?.Name;
        }
    }
}
