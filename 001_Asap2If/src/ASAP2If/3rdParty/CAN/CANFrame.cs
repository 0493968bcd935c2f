/*
 * Represents one logged CAN frame: bus name, a 32-bit ID whose top bit marks extended addressing,
 * payload bytes and an FD flag. The constructors unpack a packed ulong, take an array as-is, or
 * copy a prefix of it. toCSV and toClipboard share one formatter, and the raw bit length feeds
 * busload counting in CANProvider.
 */
using System;
using bravelia.ASAP2If.Properties;

namespace bravelia.Comm.CAN
{
    public class CANFrame : Frame
    {
        /// <summary>
        /// Bits counted for a frame without data; getRawFrameLength adds 8 per byte, so 8 bytes
        /// with an 11-bit ID give 44 + 64 = 108.
        /// </summary>
        const int mRawFrame11BitMin = 44;
        const int mRawFrame29BitMin = 64;

        const string mCSVFormat = "{0};\"{1}\";\"{2}\";{3};\"{4}\";\"{5}\"";
        const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}";
        public string BusID;
        public readonly uint ID;
        public readonly bool IsFD;

        /// <summary>
        /// Bytes come from the low end first: data 0x0201 with len 2 gives {0x01, 0x02}, and
        /// positions past the eighth are 0; IsFD stays false.
        /// </summary>
        public CANFrame(ref string busID, uint canID, ulong data, byte len, bool isMasterFrame)
            : base(isMasterFrame)
        {
            BusID = busID;
            ID = canID;
            Data = new byte[len];
            for (int i = 0; i < len; i++)
            {
                Data[i] = (byte)(data & 0xFF);
                data >>= 8;
            }
        }

        /// <summary>
        /// Keeps the caller's array, so later writes to it change this frame.
        /// </summary>
        public CANFrame(ref string busID, uint canID, byte[] data, bool isMasterFrame, bool isFD = false)
            : base(isMasterFrame)
        {
            BusID = busID;
            ID = canID;
            IsFD = isFD;
            Data = data;
        }

        public CANFrame(ref string busID, uint canID, byte[] data, byte len, bool isMasterFrame, bool isFD = false)
            : base(isMasterFrame)
        {
            BusID = busID;
            ID = canID;
            IsFD = isFD;
            // A len above data.Length makes BlockCopy throw.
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

        public string Address
        {
            get { return string.Format("{0} {1}", getRWIndicator(), CANProvider.toCANIDString(ID)); }
        }

        public uint RawID
        {
            // Clears only the extended bit; bit 30 is kept.
            get { return ID & 0x7FFFFFFF; }
        }

        public bool IsExtendedID
        {
            get { return ((ID & 0x80000000) != 0); }
        }

        public override string toCSV()
        {
            return toString(mCSVFormat, '"');
        }

        public override string toClipboard()
        {
            return toString(mClpFormat, '\t');
        }

        private string toString(string format, char notallowedChar)
        {
            return string.Format(format, new object[] {
                getTimeStr(0),
                BusID,
                Address,
                Data.Length,
                getDataStr(),
                getDataASCIIStr(notallowedChar)
                });
        }

        public int getRawFrameLength()
        {
            return getRawFrameLength(ID, Data);
        }
        public static int getRawFrameLength(uint canID, byte[] data)
        {
            return (((canID & 0x80000000) > 0 ? mRawFrame29BitMin : mRawFrame11BitMin) + (data.Length * 8));
        }
    }
}
