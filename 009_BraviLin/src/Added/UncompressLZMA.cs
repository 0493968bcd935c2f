using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace welsaLix.Tools.Server
{
    /// <summary>
    /// Unpacks a .pak protocol file: LZMA "alone" layout (5 property bytes, 8-byte little-endian unpacked
    /// size, then the LZMA stream), decoded by SharpCompress.
    /// </summary>
    public static class UncompressLZMA
    {
        public static byte[] Decompress(byte[] compressedData)
        {
            byte[] properties = new byte[5];
            Array.Copy(compressedData, 0, properties, 0, 5);
            long outSize = BitConverter.ToInt64(compressedData, 5);

            using (MemoryStream input = new MemoryStream(compressedData, 13, compressedData.Length - 13))
            using (Stream lzma = new LzmaStream(properties, input, compressedData.Length - 13, outSize))
            using (MemoryStream output = new MemoryStream())
            {
                lzma.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
