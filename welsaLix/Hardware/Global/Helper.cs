// Byte-order helpers of the UCI API (welsaLix.Hardware.Global), declared nowhere in the first commit. The UCI frames are big-endian.
using System;

namespace welsaLix.Hardware.Global
{
    public static class Helper
    {
        /// <summary>The n low bytes of value, most significant first.</summary>
        public static byte[] ValueToByte(uint value, int n)
        {
            byte[] bytes = new byte[n];
            for (int i = 0; i < n; i++)
            {
                bytes[i] = (byte)(value >> (8 * (n - 1 - i)));
            }
            return bytes;
        }

        public static uint GetUInt32(byte[] buffer, uint offset)
        {
            return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
        }

        public static ushort GetUInt16(byte[] buffer, uint offset)
        {
            return (ushort)(buffer[offset] << 8 | buffer[offset + 1]);
        }

        public static ushort GetUInt16_UpdateIdx(byte[] buffer, ref uint idx)
        {
            ushort value = GetUInt16(buffer, idx);
            idx += 2;
            return value;
        }

        public static uint GetUInt32_UpdateIdx(byte[] buffer, ref uint idx)
        {
            uint value = GetUInt32(buffer, idx);
            idx += 4;
            return value;
        }

        /// <summary>Writes value at offset (4 bytes), growing the array when needed.</summary>
        public static void AppendUint32ToByteArray(ref byte[] buffer, uint offset, uint value)
        {
            if (buffer == null)
            {
                buffer = new byte[0];
            }
            if (buffer.Length < offset + 4)
            {
                Array.Resize(ref buffer, (int)offset + 4);
            }
            Array.Copy(ValueToByte(value, 4), 0, buffer, offset, 4);
        }

        public static void AppendUint32ToByteArray_UpdateIdx(ref byte[] buffer, ref uint idx, uint value)
        {
            AppendUint32ToByteArray(ref buffer, idx, value);
            idx += 4;
        }
    }
}
