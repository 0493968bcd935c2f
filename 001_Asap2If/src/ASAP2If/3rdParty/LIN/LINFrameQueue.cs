/*
 * Process-wide log queue for LIN frames. enqueueFrame drops frames hidden by the command, response
 * and ID filter settings, records the newest frame per bus and ID in a locked dictionary, then
 * hands the frame to the base queue. FrameDict returns a copy taken under the lock.
 */
using bravelia.ASAP2If.Properties;
using System;

namespace bravelia.Comm.LIN
{
    public sealed class LINFrameQueue : FrameQueue<LINFrame>
    {
        public override string LogFileName { get { return "LINLog.csv"; } }
        public override string LogFileCSVHeader { get { return "Time[s];Source;ID;Len;Data;ASCII"; } }

        static LINFrameQueue mInstance;
        public static LINFrameQueue Instance
        {
            get { return mInstance == null ? mInstance = new LINFrameQueue() : mInstance; }
        } 

        static LINFrameDict mFrameDict = new LINFrameDict();
        public LINFrameDict FrameDict
        {
            get 
            {
                LINFrameDict dict = new LINFrameDict();
                lock (mFrameDict)
                {
                    var enumerator = mFrameDict.GetEnumerator();
                    while (enumerator.MoveNext())
                        dict[enumerator.Current.Key] = enumerator.Current.Value;
                    return dict;
                }
            }
        }

        public void enqueueFrame(LINFrame frame, LINProvider provider)
        {
            if (!Settings.Default.LINLogShowCMD && frame.IsMasterFrame)
                return;
            if (!Settings.Default.LINLogShowRES && !frame.IsMasterFrame)
                return;
            if (Settings.Default.LINIDFilter?.Count > 0 && !Settings.Default.LINIDFilter.Contains(frame.ID))
                return;

            lock (mFrameDict)
            {
                // The bus number goes in the upper 32 bits and the ID in the lowest byte; without
                // a provider the key is the ID alone.
                ulong key = provider != null ? ((ulong)provider.UniqueBusID << 32 | frame.ID) : frame.ID;
                mFrameDict[key] = frame;
            }
            // Passes 1 as the second argument, where the CAN queue passes the bus number.
            addFrame(frame, 1);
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
