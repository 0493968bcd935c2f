using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace welsaLix.Tools.Server
{
    public class Helper
    {
        #region Methods

        #region Private Methods

        /// <summary>
        /// Converts a hex String into byte array
        /// </summary>
        /// <param name="strInput">Input String</param>
        /// <returns>Converted sequence of bytes.</returns>
        private static byte[] inpuStrintoByteArray(string strInput)
        {
            // Example: "1F" gives one byte, 0x1F, and an odd-length string gives an empty array.
            int byteCount = strInput.Length / 2;
            byte[] buffer = new byte[byteCount];

            if (strInput.Length % 2 == 1)
                return new byte[0];

            // Each pair holds two hex digits with the high nibble first, and index << 1 is where
            // the pair starts.
            for (int index = 0; index < strInput.Length >> 1; ++index)
                buffer[index] = (byte)((HexToByte(strInput[index << 1]) << 4) +
                                        HexToByte(strInput[(index << 1) + 1]));

            return buffer;
        }

        /// <summary>
        /// Digits 0-9 (codes below 58) subtract 48, A-F (below 97) subtract 55 and a-f subtract 87;
        /// e.g. 'B' (66) and 'b' (98) both give 11.
        /// </summary>
        private static int HexToByte(char c)
        {
            int code = (int)c;
            return code - (code < 58 ? 48 : (code < 97 ? 55 : 87));
        }

        #endregion

        /// <summary>
        /// Get the tool type of the device
        /// </summary>
        /// <returns>A string containing Master or Meditag</returns>
        public static string GetDeviceType()
        {
            // Stays null for any type other than Master or Meditag.
            string toolType = null;
            
            // Tool type (3 states : Master, Meditag and Virtual)
            if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Master")
            {
                toolType = "Master";
            }
            else if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Meditag")
            {
                toolType = "Meditag";
            }
            
            return toolType;
        }

        /// <summary>
        /// Get the master key (if the tool is a meditag, use the Master part, otherwise, use the tool hash)
        /// </summary>
        /// <returns>A byte array containing the SHA-1 hash of the Master Key</returns>
        public static byte[] GetMasterKey()
        {
            // Left empty for any type other than Master or Meditag; otherwise it holds a 20-byte
            // SHA-1 digest.
            byte[] master_key = new byte[0];

            // For Master the hash of its master entry is used, and for Meditag the device's own
            // hash. Both are upper-cased before UTF-8 encoding, so the hex case does not change
            // the key.
            if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Master")
            {
                // Master key
                master_key = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(braviLin.Client.Sdk.Profile.Device.master.device_hash.ToUpper()));

            }
            else if (braviLin.Client.Sdk.Profile.Device.welsalix_type == "Meditag")
            {
                // Key of Master key
                master_key = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(braviLin.Client.Sdk.Profile.Device.device_hash.ToUpper()));
            }

            return master_key;
        }

        /// <summary>
        /// Get the device owner name
        /// </summary>
        /// <returns>A string containing the owner name</returns>
        public static string GetDeviceOwnerName()
        {
            return braviLin.Client.Sdk.Profile.License.name;
        }

        /// <summary>
        /// Get the device serial number
        /// </summary>
        /// <returns>A string containing the serial number</returns>
        public static string GetDeviceSerialNumber()
        {
            return braviLin.Client.Sdk.Profile.Device.serial_number;
        }

        /// <summary>
        /// Get the master device serial number
        /// </summary>
        /// <returns>A string containing the serial number</returns>
        public static string GetMasterSerialNumber()
        {
            // Non-Master devices get an empty string, not null.
            if (braviLin.Client.Sdk.Profile.Device.welsalix_type != "Master")
                return "";

            return braviLin.Client.Sdk.Profile.Device.master.serial_number;
            
        }
        
        /// <summary>
        /// Get the mini devices slave device
        /// </summary>
        /// <returns>A List of welsalix Sdk Idevice if present, if none found return null</returns>
        public static List<braviLin.Client.Sdk.IDevice> GetSlaves()
        {
            // A null and an empty slaves array both yield null, so callers only need to check for
            // null.
            if (braviLin.Client.Sdk.Profile.Device.slaves == null || braviLin.Client.Sdk.Profile.Device.slaves.Length == 0)
                return null;

            // Copies the array into a new list, so adding or removing items does not change the
            // profile.
            return new List<braviLin.Client.Sdk.IDevice>(braviLin.Client.Sdk.Profile.Device.slaves);
        }

        /// <summary>
        /// Returns null on success with both keys set; otherwise it returns an error message, and
        /// the keys may stay null.
        /// </summary>
        public static string GetEncodingKey(
            string lifetime, 
            string [] serial_numbers,
            out byte[] headerKey,
            out byte[] encryptionKey )
        {
            string status = null;
            headerKey = null;
            encryptionKey = null;

            try
            {
                braviLin.Client.Sdk.Encoding encoding = braviLin.Client.Sdk.Encoding.encode(
                    lifetime, 
                    serial_numbers
                );

                headerKey = inpuStrintoByteArray(encoding.header_key.ToUpper());
                encryptionKey = inpuStrintoByteArray(encoding.encryption_key.ToUpper());
                
            }
            catch (braviLin.Client.Sdk.EncodingException ecexception)
            {
                status = ecexception.Message;
            }
            catch (Exception)
            {
                status = "Invalid Error, cannot compute encoding";
            }

            return status;
        }

        /// <summary>
        /// Returns null on success; on failure it returns an error message and decryptionKey stays
        /// null.
        /// </summary>
        public static string GetDecodingKeyFromHeaderKey(
            byte[] headerKey,
            out byte[] decryptionKey)
        {
            string status = null;
            decryptionKey = null;

            try
            {
                // The header bytes go back as lowercase hex without dashes, e.g. {0x1F, 0xA0}
                // becomes "1fa0".
                braviLin.Client.Sdk.Encoding encoding = braviLin.Client.Sdk.Encoding.decode(
                    BitConverter.ToString(headerKey).Replace("-", string.Empty).ToLower()
                );

                decryptionKey = inpuStrintoByteArray(encoding.encryption_key.ToUpper());
            }
            catch (braviLin.Client.Sdk.EncodingException ecexception)
            {
                status = ecexception.Message;
            }
            catch (Exception)
            {
                status = "Invalid Error, cannot compute decoding";
            }

            return status;
        }
        #endregion
    }
}
