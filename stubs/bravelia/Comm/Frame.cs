// Stands in for bravelia.Comm.Frame (base of the library's CAN/LIN bus frames), written from its callers in 001.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using bravelia.Helpers;

namespace bravelia.Comm
{
    public abstract class Frame
    {
        /// <summary>TimeBase ticks when the frame was sent or received</summary>
        public readonly long Timestamp;

        /// <summary>true: sent by this side (request), false: received (response)</summary>
        public readonly bool IsMasterFrame;

        public byte[] Data { get; protected set; }

        protected Frame(bool isMasterFrame)
        {
            IsMasterFrame = isMasterFrame;
            Timestamp = TimeBase.ElapsedTicks;
        }

        public abstract string toCSV();

        public abstract string toClipboard();

        public string getRWIndicator()
        {
            return IsMasterFrame ? "Tx" : "Rx";
        }

        /// <summary>Seconds since the time base started (or since refTicks)</summary>
        public string getTimeStr(long refTicks = 0)
        {
            return ((double)(Timestamp - refTicks) / Stopwatch.Frequency).ToString("0.000000", CultureInfo.InvariantCulture);
        }

        public string getDataStr()
        {
            StringBuilder sb = new StringBuilder(Data.Length * 3);
            for (int i = 0; i < Data.Length; i++)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(Data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>Printable ASCII of the data, '.' for others and for notAllowedChar (the field delimiter)</summary>
        public string getDataASCIIStr(char notAllowedChar)
        {
            char[] chars = new char[Data.Length];
            for (int i = 0; i < Data.Length; i++)
            {
                char c = (char)Data[i];
                chars[i] = c < ' ' || c > '~' || c == notAllowedChar ? '.' : c;
            }
            return new string(chars);
        }
    }
}
