/*
 * Process-wide log queue for CAN frames. enqueueFrame first forwards extended frames whose J1939
 * data page is 0. It then drops frames hidden by the command, response and ID filter settings,
 * stores the newest frame per bus and ID in a locked sorted dictionary, and passes the frame to
 * the base queue.
 */
using System;
using System.Collections.Generic;
using bravelia.ASAP2If.Properties;

namespace bravelia.Comm.CAN
{
    public sealed class CANFrameQueue : FrameQueue<CANFrame>
	{
        public const string LOG_FILE = "CANLog.csv";

        public override string LogFileName { get { return LOG_FILE; } }
        public override string LogFileCSVHeader { get { return "Time[s];Source;ID;Len;Data;ASCII"; } }

        static CANFrameQueue mInstance;
        public static CANFrameQueue Instance
        {
            get { return mInstance == null ? mInstance = new CANFrameQueue() : mInstance; }
        }

        static SortedDictionary<ulong, CANFrame> mFrameDict = new SortedDictionary<ulong, CANFrame>();
        public SortedDictionary<ulong, CANFrame> FrameDict
        {
            get
            {
                lock (mFrameDict)
                {
                    return new SortedDictionary<ulong, CANFrame>(mFrameDict);
                }
            }
        }

        public void enqueueFrame(CANFrame frame, CANProvider provider)
        {
            // Runs before the log filters, so frames hidden from the CAN log still reach the J1939
            // queue.
            if (frame.IsExtendedID && J1939Frame.getExDataPage(frame.ID) == 0)
            {
                J1939FrameQueue.Instance.enqueueFrame(new J1939Frame(frame), provider);
            }

            if (!Settings.Default.CANLogShowCMD && frame.IsMasterFrame)
                return;
            if (!Settings.Default.CANLogShowRES && !frame.IsMasterFrame)
                return;
            if (Settings.Default.CANIDFilter?.Count > 0 && !Settings.Default.CANIDFilter.Contains(frame.ID))
                return;

            lock (mFrameDict)
            {
                // The bus number goes in the upper 32 bits: bus 2 and ID 0x123 give key
                // 0x200000123, and without a provider the key is just the ID.
                ulong key = provider != null ? ((ulong)provider.UniqueBusID << 32 | frame.ID) : frame.ID;
                mFrameDict[key] = frame;
            }
            addFrame(frame, (ushort)(provider?.UniqueBusID ?? 0));
        }

        public override void clear()
        {
            base.clear();
            lock (mFrameDict)
            {
                mFrameDict.Clear();
            }
        }
    }
}
