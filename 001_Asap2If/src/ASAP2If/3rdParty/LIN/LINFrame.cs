/*
 * One logged LIN frame with bus name, byte ID and payload. It is built from an array as-is, a
 * truncated copy, or a packed ulong, and is formatted the same way as CANFrame for CSV and
 * clipboard.
 */
using bravelia.ASAP2If.Properties;
using System;

namespace bravelia.Comm.LIN
{
    public sealed class LINFrame : Frame
    {
        private const string mCSVFormat = "{0};\"{1}\";\"{2}\";{3};\"{4}\";\"{5}\"";
        private const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}";

        public string BusID;

        /// <summary>
        /// Keeps the caller's array rather than copying it.
        /// </summary>
        public LINFrame(ref string busID, byte id, byte[] data, bool isMasterFrame)
            : base(isMasterFrame)
        {
            BusID = busID;
            ID = id;
            Data = data;
        }

        public LINFrame(ref string busID, byte id, byte[] data, byte len, bool isMasterFrame)
            : base(isMasterFrame)
        {
            BusID = busID;
            ID = id;
            // An equal length shares the array; otherwise the first len bytes are copied, and a
            // len above data.Length makes BlockCopy throw.
            if (len == data.Length)
            {
                Data = data;
            }
            else
            {
                Data = new byte[len];
                Buffer.BlockCopy(data, 0, Data, 0, len);
            }
        }

        /// <summary>
        /// Low byte first: 0x0201 with len 2 gives {0x01, 0x02}.
        /// </summary>
        public LINFrame(ref string busID, byte id, ulong data, byte len, bool isMasterFrame)
            : base(isMasterFrame)
        {
            BusID = busID;
            ID = id;
            Data = new byte[len];
            for (int i = 0; i < len; i++)
            {
                Data[i] = (byte)(data & 0xFF);
                data >>= 8;
            }
        }

        public string Address
        {
            get { return string.Format("{0} {1}", getRWIndicator(), LINProvider.toLINIDString(ID)); }
        }

        public byte ID { get; }

        public override string toCSV()
        {
            return toString(mCSVFormat, '"');
        }

        public override string toClipboard()
        {
            return toString(mClpFormat, '\t');
        }

        /// <summary>
        /// The quote character for CSV and the tab for the clipboard are handed to getDataASCIIStr
        /// as the character not allowed in the text.
        /// </summary>
        private string toString(string format, char notAllowedChar)
        {
            return string.Format(format, new object[] {
                getTimeStr(0),
                BusID,
                Address,
                Data.Length,
                getDataStr(),
                getDataASCIIStr(notAllowedChar)
                });
        }
    }
}
