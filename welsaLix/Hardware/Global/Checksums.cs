// Checksums of the UCI API (welsaLix.Hardware.Global), declared nowhere in the first commit: frame CRC, Turban/DON CRC16, CRC32.
using System;

namespace welsaLix.Hardware.Global
{
    /// <summary>CRC-16 (polynomial 0x1021) of the UCI frames and of Turban/DON K-line frames.</summary>
    public class WordTable
    {
        private static readonly ushort[] table = BuildTable();

        private static ushort[] BuildTable()
        {
            ushort[] t = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                ushort crc = (ushort)(i << 8);
                for (int b = 0; b < 8; b++)
                {
                    crc = (ushort)(((crc & 0x8000) != 0) ? (crc << 1) ^ 0x1021 : crc << 1);
                }
                t[i] = crc;
            }
            return t;
        }

        private static ushort Crc16(byte[] data, int count, ushort crc)
        {
            for (int i = 0; i < count; i++)
            {
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ data[i]) & 0xFF]);
            }
            return crc;
        }

        /// <summary>CRC of the first count bytes of a UCI frame; mode 0x00 (channel B) starts at 0xFFFF, mode 0x02 (channel A, bootloader) at 0.</summary>
        public ushort GetCrcArray(byte[] data, int count, int mode)
        {
            return Crc16(data, count, (ushort)(mode == 0x02 ? 0x0000 : 0xFFFF));
        }

        public ushort ComputeCrc16Ccitt(byte[] data, ushort count, int initial)
        {
            return Crc16(data, count, (ushort)initial);
        }

        public ushort iCRC16(byte[] data, ushort count, ushort initial)
        {
            return Crc16(data, count, initial);
        }

        public ushort ChkSum(byte[] data, ushort count, int initial)
        {
            return Crc16(data, count, (ushort)initial);
        }
    }

    /// <summary>Builds K-line frames: ISO 14230 (format byte, target, source, length, payload, 8-bit sum) and Turban/DON (length, payload, CRC16).</summary>
    public class FrameBuilder
    {
        /// <summary>ISO 14230 frame; lenInFormat puts the length in the format byte (else an extra length byte), withAddress adds target and source.</summary>
        public byte[] TranslateIso14230(byte[] payload, byte target, byte source, bool lenInFormat, bool withAddress)
        {
            System.Collections.Generic.List<byte> frame = new System.Collections.Generic.List<byte>();
            bool lenInFmt = lenInFormat && payload.Length <= 0x3F;
            frame.Add((byte)((withAddress ? 0x80 : 0x00) | (lenInFmt ? payload.Length : 0)));
            if (withAddress)
            {
                frame.Add(target);
                frame.Add(source);
            }
            if (!lenInFmt)
            {
                frame.Add((byte)payload.Length);
            }
            frame.AddRange(payload);
            byte sum = 0;
            foreach (byte b in frame)
            {
                sum += b;
            }
            frame.Add(sum);
            return frame.ToArray();
        }

        public byte[] ToIso14230(byte[] payload, byte target, byte source, bool lenInFormat, bool withAddress)
        {
            return TranslateIso14230(payload, target, source, lenInFormat, withAddress);
        }

        public byte[] ComputeChecksum_ISO14230(byte[] payload, byte target, byte source, bool lenInFormat, bool withAddress)
        {
            return TranslateIso14230(payload, target, source, lenInFormat, withAddress);
        }

        /// <summary>Turban/DON frame: 2-byte length, payload, CRC16 of the payload.</summary>
        public byte[] TranslateTurbanToDon(byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 4];
            frame[0] = (byte)(payload.Length >> 8);
            frame[1] = (byte)payload.Length;
            Array.Copy(payload, 0, frame, 2, payload.Length);
            ushort crc = new WordTable().ComputeCrc16Ccitt(payload, (ushort)payload.Length, 0);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        public byte[] ToTurbanSpec(byte[] payload)
        {
            return TranslateTurbanToDon(payload);
        }

        public byte[] ComputeChecksum_TURBAN(byte[] payload)
        {
            return TranslateTurbanToDon(payload);
        }
    }

    /// <summary>CRC-32 (IEEE 802.3, reflected, polynomial 0xEDB88320).</summary>
    public class Crc32
    {
        private static readonly uint[] table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int b = 0; b < 8; b++)
                {
                    c = ((c & 1) != 0) ? (c >> 1) ^ 0xEDB88320 : c >> 1;
                }
                t[i] = c;
            }
            return t;
        }

        internal static uint Update(uint crc, byte[] data, int offset, uint length)
        {
            for (uint i = 0; i < length; i++)
            {
                crc = (crc >> 8) ^ table[(crc ^ data[offset + i]) & 0xFF];
            }
            return crc;
        }

        public uint ComputeChecksum(byte[] data)
        {
            return ~Update(0xFFFFFFFF, data, 0, (uint)data.Length);
        }
    }

    public static class Crc32Calculator
    {
        /// <summary>CRC-32 of length bytes from offset.</summary>
        public static void CalculatePartial(byte[] data, int offset, uint length, out uint crc)
        {
            crc = ~Crc32.Update(0xFFFFFFFF, data, offset, length);
        }
    }
}
