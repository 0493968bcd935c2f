/*
 * Turns a byte slice into text by ASCII decoding, removing NUL characters and, on request, spaces.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace welsaLix.Tools.String
{
    public class StringFormat
    {
        #region Methods
        public static string FormatStringFromAsciiByteArray(byte[] value, int index = 0, int size = -1, bool deleteSpace = false)
        {
            string _Result = string.Empty;

            // An index beyond the array returns the hex of the whole array, so {0x41, 0x42} gives
            // 4142; an index equal to Length with size -1 decodes nothing and returns an empty
            // string.
            if (index > value.Length)
                return BitConverter.ToString(value).Replace("-", "");

            if (size == -1)
                size = value.Length - index;

            _Result = Encoding.ASCII.GetString(value, index, size);

            _Result = Regex.Replace(_Result, @"[\x00]", string.Empty); // eliminates any string terminator
            if (deleteSpace == true)
                return _Result.Replace(@" ", string.Empty);

            return _Result;
        }

        #endregion
    }
}
