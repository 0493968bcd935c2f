// Stands in for bravelia.Comm.LIN.LINEventArgs (the library's LIN receive event data), written from LINProvider's use.
using System;

namespace bravelia.Comm.LIN
{
    public class LINEventArgs : EventArgs
    {
        public readonly LINFrame Frame;
        public LINEventArgs(LINFrame frame)
        {
            Frame = frame;
        }
    }
}
