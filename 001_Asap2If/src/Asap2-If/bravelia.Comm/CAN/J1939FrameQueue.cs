/*
 * Keeps one shared queue of J1939 frames for the log, and defines a sorted dictionary of frames
 * keyed by a 64-bit number. Frames enter through enqueueFrame, which filters them by user settings
 * before handing them to the base addFrame. The log file name and CSV header come from overridden
 * properties. The header's twelve columns follow the same order as the twelve fields J1939Frame
 * writes in toCSV.
 */
using System;
using System.Collections.Generic;

namespace bravelia.Comm.CAN
{
    public sealed class J1939FrameDict : SortedDictionary<ulong, J1939Frame>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public J1939FrameDict() : base()
        {
        }
    }

    public sealed class J1939FrameQueue : FrameQueue<J1939Frame>
    {

        #region Members

        static J1939FrameQueue mInstance;

        #endregion

        #region Properties

        public override string LogFileName
        {
            get { return ("J1939Log.csv"); }
        }

        public override string LogFileCSVHeader
        {
            get { return ("Time[s];Source;ID;Prio;DP;Format;SA/GE;PGN;SA;Len;Payload;ASCII"); }
        }


        /// <summary>
        /// Singleton instance of the CAN queue
        /// </summary>
        public static J1939FrameQueue Instance
        {
            get { return (mInstance ?? (mInstance = new J1939FrameQueue())); }
        }

        #endregion

        #region Methods

        public void enqueueFrame(J1939Frame frame, CANProvider provider)
        {
            if (!ASAP2If.Properties.Settings.Default.J1939LogShowCMD && frame.IsMasterFrame) return;  // not Req
            if (!ASAP2If.Properties.Settings.Default.J1939LogShowRES && !frame.IsMasterFrame) return;  // not Res
            // A null or empty ID filter lets every frame through, because a null Count compares as
            // false. Otherwise, only frames whose ID is in the filter are kept.
            if (ASAP2If.Properties.Settings.Default.J1939IDFilter?.Count > 0 && !ASAP2If.Properties.Settings.Default.J1939IDFilter.Contains(frame.ID)) return;
            addFrame(frame, 1);
        }
        #endregion
    }
}
