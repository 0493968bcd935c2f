using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using welsaLix.Tools.Server;

namespace welsaLix.Files
{
    /// <summary>
    /// The proxy half: a file encoded for other tools (.sbdc). Its key pair comes from the braviLin server
    /// (Helper.GetEncodingKey / GetDecodingKeyFromHeaderKey). Layout: "SBDC", header key length (1 byte),
    /// header key, AES IV (16 bytes), AES-CBC of [SHA-256 of the data, data].
    /// </summary>
    public partial class WelsaLixDataContainer
    {
        static readonly byte[] ProxyMagic = { (byte)'S', (byte)'B', (byte)'D', (byte)'C' };

        /// <summary>
        /// Reads a file encoded for this tool. The key is asked of the server by the file's header key,
        /// so masterKey is not part of this layout.
        /// </summary>
        static bool ImportFileFromProxy(string path, byte[] masterKey, out byte[] fileData)
        {
            fileData = null;

            byte[] file = File.ReadAllBytes(path);
            if (file.Length < 6 || !file.Take(4).SequenceEqual(ProxyMagic))
                return false;

            int headerLength = file[4];
            int ivOffset = 5 + headerLength;
            int dataOffset = ivOffset + 16;
            if (headerLength == 0 || file.Length <= dataOffset || (file.Length - dataOffset) % 16 != 0)
                return false;

            byte[] headerKey = new byte[headerLength];
            Array.Copy(file, 5, headerKey, 0, headerLength);

            string status = Helper.GetDecodingKeyFromHeaderKey(headerKey, out byte[] key);
            if (status != null)
            {
                message = status;
                return false;
            }

            byte[] plain;
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = file.Skip(ivOffset).Take(16).ToArray();
                try
                {
                    plain = aes.CreateDecryptor().TransformFinalBlock(file, dataOffset, file.Length - dataOffset);
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }

            if (plain.Length < 32)
                return false;

            byte[] data = plain.Skip(32).ToArray();
            if (!SHA256.HashData(data).SequenceEqual(plain.Take(32)))
                return false;

            fileData = data;
            return true;
        }

        /// <summary>
        /// Writes fileData encoded for the tools with the given serial numbers, for the given lifetime.
        /// </summary>
        static bool ExportFileToProxy(string path, byte[] fileData, string slaveName, string lifeTime, string[] serialNumbers)
        {
            string status = Helper.GetEncodingKey(lifeTime, serialNumbers, out byte[] headerKey, out byte[] key);
            if (status != null)
            {
                message = status;
                return false;
            }

            using (Aes aes = Aes.Create())
            using (MemoryStream output = new MemoryStream())
            {
                aes.Key = key;
                aes.GenerateIV();

                byte[] plain = SHA256.HashData(fileData).Concat(fileData).ToArray();
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);

                output.Write(ProxyMagic, 0, ProxyMagic.Length);
                output.WriteByte((byte)headerKey.Length);
                output.Write(headerKey, 0, headerKey.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                output.Write(cipher, 0, cipher.Length);

                return WriteFileToDisk(path, output.ToArray());
            }
        }
    }
}
