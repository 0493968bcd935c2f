/*
 * Static helpers for turning raw memory into numbers and text and back: byte-order swaps,
 * alignment, hex and binary formatting, number parsing with an optional 0x prefix, bitmask
 * placement, struct marshalling and XML deserialization, plus small file, serial-port and
 * word-wrap utilities. The main read path is getSingleRawValue, which reads a DATA_TYPE-sized
 * value, swaps bytes with changeEndianess when the data is MSB_FIRST on a little-endian host, and
 * extracts a field with setBitmask. getSingleRawValueBuffer runs these steps backwards to produce
 * bytes for writing. The hex, decimal and binary formatters share convertBack, which turns a
 * double into the bit pattern of its type. Apart from read-only fields the class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace bravelia.Helpers
{
	public static class Extensions
	{
		/// <summary>
		/// Matches an identifier that starts with a letter or underscore, continues with letters,
		/// digits or underscores, and ends with any number of bracketed indexes; it matches both
		/// "speed" and "map_1[2][3]". The pattern is not anchored, so callers must check that the
		/// match covers the whole input.
		/// </summary>
		public const string IdentifierRegEx = @"[A-Z_]+[A-Z0-9_]*(\[\d+\])*";
		/// <summary>
		/// IgnoreCase makes lowercase letters valid as well.
		/// </summary>
		public static readonly Regex IdentifierMatch = new Regex(IdentifierRegEx, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly char[] mDesDelimit = new char[] { '.' };

		/// <summary>
		/// Null when the process has no managed entry assembly.
		/// </summary>
		public static string AppName => Assembly.GetEntryAssembly()?.GetName()?.Name;

		public static Version AppVersion => Assembly.GetEntryAssembly()?.GetName()?.Version;

		/// <summary>
		/// Accepts a dotted name only if every dot-separated segment is non-empty and fully matched
		/// by IdentifierMatch. "a.b[2]" is valid, "a..b" fails on its empty segment, and "1a" fails
		/// because the only match found is "a". A null name throws from Split.
		/// </summary>
		public static bool isValidDesignator(string name)
		{
			// check for invalid chars in consolidated name (seperated by '.')
			string[] cons = name.Split(mDesDelimit);
			foreach (string n in cons)
			{
				if (n.Length == 0)
				{
					return false;
				}
				Match m = IdentifierMatch.Match(n);
				// Match returns the first hit anywhere in the segment, so comparing its length
				// with the segment's length is what rejects extra characters before or after the
				// identifier.
				if (m.Success && m.Groups[0].Value.Length == n.Length)
				{
					continue;
				}
				return false;
			}
			return true;
		}
		#region copying
		/// <summary>
		/// Copies count bytes from src to dst one at a time in ascending order; both pointers must
		/// address at least count accessible bytes.
		/// </summary>
		public static unsafe void copyMemory(IntPtr dst, IntPtr src, uint count)
        {
            byte* s = (byte*)src.ToPointer();
            byte* d = (byte*)dst.ToPointer();
            for (int i = 0; i < count; ++i)
            {
                d[i] = s[i];
            }
        }
        /// <summary>
        /// Writes fill into len bytes starting at dst; a len of zero or less writes nothing.
        /// </summary>
        public static unsafe void fillMemory(IntPtr dst, int len, byte fill)
        {
            byte* d = (byte*)dst;
            for (int i = 0; i < len; ++i)
            {
                d[i] = fill;
            }
        }
        /// <summary>
        /// Pins the array so that its address stays stable while every element is set to fillByte.
        /// </summary>
        public static unsafe void fillMemory(byte[] dst, byte fillByte)
        {
            fixed (byte* ptr = dst)
            {
                byte* d = ptr;
                for (int i = 0, j = dst.Length; i < j; i++)
                {
                    d[i] = fillByte;
                }
            }
        }
        #endregion

        #region endianess
        /// <summary>
        /// Reverses all eight bytes by byte-swapping each 32-bit half and exchanging the halves, so
        /// 0x1122334455667788 becomes 0x8877665544332211.
        /// </summary>
        public static UInt64 changeEndianess(UInt64 value)
        {
            return ((UInt64)changeEndianess((UInt32)value) << 32) | (changeEndianess((UInt32)(value >> 32)));
        }
        public static UInt32 changeEndianess(UInt32 value)
        {
            return ((UInt32)changeEndianess((UInt16)value) << 16) | (changeEndianess((UInt16)(value >> 16)));
        }
        /// <summary>
        /// Swaps the two bytes, so 0x1234 becomes 0x3412; the 32- and 64-bit overloads are built on
        /// this one.
        /// </summary>
        public static UInt16 changeEndianess(UInt16 value)
        {
            return (UInt16)(
                (UInt16)(((UInt16)(value & 0xff) << 8)) |
                (UInt16)(((UInt16)value) >> 8));
        }
        /// <summary>
        /// Reverses the byte order of the float's bit pattern, not its numeric value, by going
        /// through the byte-array overload; the double overload does the same with eight bytes.
        /// </summary>
        public static float changeEndianess(float value)
        {
            return BitConverter.ToSingle(changeEndianess(BitConverter.GetBytes(value), 0, 4), 0);
        }
        public static double changeEndianess(double value)
        {
            return BitConverter.ToDouble(changeEndianess(BitConverter.GetBytes(value), 0, 8), 0);
        }
        /// <summary>
        /// Reads a 4- or 8-byte integer at offset in host order, swaps it numerically and writes it
        /// back in host order, so the returned new array holds the bytes in reverse order. Any
        /// other len throws ArgumentException.
        /// </summary>
        public static Byte[] changeEndianess(Byte[] data, int offset, int len)
        {
            switch (len)
            {
                case 4:
                    UInt32 value = changeEndianess(BitConverter.ToUInt32(data, offset));
                    return BitConverter.GetBytes(value);
                case 8:
                    UInt64 value2 = changeEndianess(BitConverter.ToUInt64(data, offset));
                    return BitConverter.GetBytes(value2);
                default:
                    throw new ArgumentException();
            }
        }
        #endregion

        #region alignment
        /// <summary>
        /// Increment the given <paramref name="address"/> to the next best sized address for the given data size;
        /// </summary>
        public static int alignUp(int address, int dataSize)
        {
            // dataSize must be a power of two for the mask to work. For example, alignUp(5, 4) =
            // (5 + 3) & ~3 = 8, while alignUp(8, 4) stays 8.
            return (address + (dataSize - 1)) & (~(dataSize - 1));
        }

        /// <summary>
        /// Align down address
        /// </summary>
        public static int alignDown(int address, int dataSize)
        {
            // Clears the low bits, so alignDown(7, 4) = 7 & ~3 = 4; dataSize must be a power of
            // two.
            return address & (~(dataSize - 1));
        }
        #endregion

        #region cast
        public static int getByteLenFromBitLen(int bitLength)
        {
            // Rounds up to whole bytes: 12 bits give 1 + 1 = 2 bytes, and 16 bits give exactly 2.
            return (bitLength / 8) + (bitLength % 8 > 0 ? 1 : 0);
        }
        /// <summary>
        /// Reads the two hex digits at offset. Because offset is passed by value here, the caller's
        /// variable is not advanced.
        /// </summary>
        public static byte toByte(string s, int offset)
        {
            return (byte)Extensions.fromHexStr(s, ref offset, 2);
        }
        /// <summary>
        /// Parses len hex digits starting at offset, most significant first, and advances the
        /// caller's offset past them, so "1A" gives 1 * 16 + 10 = 26. Throws ArgumentException when
        /// the digits would run past the end of the string.
        /// </summary>
        public static int fromHexStr(String s, ref int offset, int len)
        {
            if (offset + len > s.Length)
            {
                throw new ArgumentException(String.Format("length {0} > {1} violation", offset + len, s.Length));
            }
            int value = 0;
            int end = offset + len;
            while (offset < end)
            {
                value <<= 4;
                char c = s[offset++];
                // Characters below 'A' are taken as decimal digits; letters are upper-cased first,
                // so 'a' and 'A' both give 10.
                value += (c) < 'A' ? c - '0' : char.ToUpper(c) - 'A' + 10;
            }
            return value;
        }
        /// <summary>
        /// Appends len uppercase hex digits of value to the builder, most significant digit first.
        /// Nibbles beyond len are dropped, so value 0x12F with len 2 appends "2F". At most 8 digits
        /// are allowed, the width of an int.
        /// </summary>
        public static void toHexStr(StringBuilder s, int value, int len)
        {
            if (len > 0x8)
            {
                throw new ArgumentException(String.Format("length {0} not supported", len));
            }
            for (int c = 0; c < len; c++)
            {
                int i = value & 0xf;
                char j = (char)(i < 10 ? '0' + i : (i - 10) + 'A');
                // Each new, more significant digit is inserted just before the c digits already
                // written, which reverses the low-to-high order in which the nibbles are
                // extracted.
                s.Insert(s.Length - c, j);
                value = value >> 4;
            }
        }
        #endregion

        #region (de)serialization
        /// <summary>
        /// Builds an XmlSerializer for type, passing extraTypes only when the array is non-empty.
        /// The process-wide current directory is switched to the temp path during construction and
        /// put back in the finally block, so other threads can see the temp path while this runs.
        /// </summary>
        public static XmlSerializer getXmlSerializer(Type type, Type[] extraTypes = null)
        {
            string currDir = Environment.CurrentDirectory;
            try
            {
                // workaround to avoid temporary dynamic assembly generation
                Environment.CurrentDirectory = Path.GetTempPath();
                if (extraTypes != null && extraTypes.Length > 0)
                {
                    return new XmlSerializer(type, extraTypes);
                };
                return new XmlSerializer(type);
            }
            finally
            {
                // A failure to restore the directory is swallowed, so it cannot replace the
                // serializer result or the exception already in flight.
                try
                {
                    Environment.CurrentDirectory = currDir;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Deserializes one T from the stream with a serializer from getXmlSerializer; exceptions
        /// from the serializer pass through to the caller.
        /// </summary>
        public static T deserialize<T>(Stream stream, Type[] extraTypes = null)
        {
            return (T)getXmlSerializer(typeof(T), extraTypes).Deserialize(stream);
        }
        #endregion

        /// <summary>
        /// Turns a double into the raw bit pattern of dataType and reports that width in bits
        /// through len. Integer types are converted by a cast to the unsigned type of the same
        /// width, with signed and unsigned sharing one case, and BITFIELD counts as 64 bits.
        /// FLOAT16_IEEE and any other unlisted type throw NotSupportedException.
        /// </summary>
        private static ulong convertBack(double rawValue, DATA_TYPE dataType, out int len)
        {
            ulong value;
            switch (dataType)
            {
                case DATA_TYPE.UBYTE:
                case DATA_TYPE.SBYTE:
                    value = (byte)rawValue;
                    len = 8;
                    break;
                case DATA_TYPE.UWORD:
                case DATA_TYPE.SWORD:
                    value = (ushort)rawValue;
                    len = 16;
                    break;
                case DATA_TYPE.ULONG:
                case DATA_TYPE.SLONG:
                    value = (uint)rawValue;
                    len = 32;
                    break;
                case DATA_TYPE.A_UINT64:
                case DATA_TYPE.A_INT64:
                case DATA_TYPE.BITFIELD:
                    value = (ulong)rawValue;
                    len = 64;
                    break;
                case DATA_TYPE.FLOAT32_IEEE:
                    // The value is narrowed to float and its IEEE bits are reinterpreted, so 1.0
                    // gives 0x3F800000 with len 32.
                    value = BitConverter.ToUInt32(BitConverter.GetBytes(Convert.ToSingle(rawValue)), 0);
                    len = 32;
                    break;
                case DATA_TYPE.FLOAT64_IEEE:
                    value = BitConverter.ToUInt64(BitConverter.GetBytes(rawValue), 0);
                    len = 64;
                    break;
                default:
                    throw new NotSupportedException(dataType.ToString());
            }
            return value;
        }

        /// <summary>
        /// Formats a raw value in decimal. NaN gives "NaN". Signed types are truncated to long, so
        /// -3.7 prints "-3". Other types print their bit pattern from convertBack, so FLOAT32_IEEE
        /// 1.0 prints 1065353216. Only OverflowException is turned into "NaN";
        /// NotSupportedException reaches the caller.
        /// </summary>
        public static string toDecimalString(double rawValue, DATA_TYPE dataType)
        {
            if (double.IsNaN(rawValue)) return "NaN";
            try
            {
                int i;
                if (dataType == DATA_TYPE.SBYTE || dataType == DATA_TYPE.SWORD || dataType == DATA_TYPE.SLONG || dataType == DATA_TYPE.A_INT64)
                    return ((long)rawValue).ToString();
                ulong value = convertBack(rawValue, dataType, out i);
                return value.ToString();
            }
            catch (OverflowException) { return "NaN"; }
        }
        /// <summary>
        /// The value is already raw, so dataType is not used.
        /// </summary>
        public static string toDecimalString(ulong rawValue, DATA_TYPE dataType) => rawValue.ToString();

        /// <summary>
        /// Converts any supported type through convertBack, then prints it in hex with the ulong
        /// overload, so FLOAT32_IEEE 1.0 gives "0x3F800000".
        /// </summary>
        public static string toHexString(double rawValue, DATA_TYPE dataType, bool removeLeadingZeros)
        {
            if (double.IsNaN(rawValue)) return "NaN";
            try
            {
                int i;
                return toHexString(convertBack(rawValue, dataType, out i), removeLeadingZeros);
            }
            catch (OverflowException) { return "NaN"; }
        }
        /// <summary>
        /// Formats with HEX_FMT, which gives uppercase digits after "0x". When removeLeadingZeros
        /// is set, zeros right after the prefix are removed, but one digit always remains, so 0
        /// stays "0x0".
        /// </summary>
        public static string toHexString(ulong rawValue, bool removeLeadingZeros)
        {
            StringBuilder sb = new StringBuilder(String.Format(Constants.HEX_FMT, rawValue));
            if (removeLeadingZeros)
                while (sb.Length > 3)//char 0,1 is 0x
                {
                    if (sb[2] != '0') break;
                    sb.Remove(2, 1);
                }
            return sb.ToString();
        }

        /// <summary>
        /// Converts through convertBack, then prints binary at the width of dataType; a type that
        /// convertBack does not support, such as FLOAT16_IEEE, throws before any formatting
        /// happens.
        /// </summary>
        public static string toBinaryString(double rawValue, DATA_TYPE dataType, bool removeLeadingZeros)
        {
            if (double.IsNaN(rawValue)) return "NaN";
            try
            {
                int i;
                return toBinaryString(convertBack(rawValue, dataType, out i), dataType, removeLeadingZeros);
            }
            catch (OverflowException) { return "NaN"; }
        }

        /// <summary>
        /// Produces exactly getSizeInBit(dataType) digits, most significant first, by testing bits
        /// from the lowest upward and inserting each digit at the front; bits above that width are
        /// ignored. UBYTE 5 gives "00000101", or "101" with removeLeadingZeros.
        /// </summary>
        public static string toBinaryString(ulong rawValue, DATA_TYPE dataType, bool removeLeadingZeros)
        {
            StringBuilder sb = new StringBuilder();
            UInt64 mask = 0x1;
            int len = getSizeInBit(dataType);
            for (int i = 0; i < len; i++)
            {
                sb.Insert(0, ((mask & rawValue) > 0) ? '1' : '0');
                mask <<= 1;
            }
            if (removeLeadingZeros)
                while (sb.Length > 1) //Data "0" ist special case and must remind
                {
                    // Removal stops at the first '1'. The length check keeps one digit, so an
                    // all-zero value yields "0".
                    if (sb[0] == '1')
                        break;
                    sb.Remove(0, 1);
                }
            return sb.ToString();
        }
        /// <summary>
        /// Detects a hex prefix by testing only the second character for 'x' or 'X', and only on
        /// strings longer than two characters. "0x1F" returns "1F" with AllowHexSpecifier; anything
        /// else is returned unchanged with NumberStyles.Integer.
        /// </summary>
        private static string getIntStyle(string par, out NumberStyles style)
        {
            if (par.Length > 2)
                if (par[1] == 'x' || par[1] == 'X')   //0xAB ffff .. 0xaa
                {
                    style = NumberStyles.AllowHexSpecifier;
                    return par.Substring(2);
                }
            style = NumberStyles.Integer;
            return par; 
        }
        /// <summary>
        /// Hex input is parsed as a 64-bit two's-complement pattern, so "0xFFFFFFFFFFFFFFFF"
        /// becomes -1. Decimal input uses the invariant culture, so "1.5" parses under any locale
        /// and "1,5" does not.
        /// </summary>
        public static float parse2SingleVal(string par)
        {
            NumberStyles style;
            par = getIntStyle(par, out style);
            if (style == NumberStyles.AllowHexSpecifier)
                return Int64.Parse(par, style, CultureInfo.InvariantCulture);
            return float.Parse(par, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Uses the same hex handling as parse2SingleVal but returns a double; text that cannot be
        /// parsed throws FormatException.
        /// </summary>
        public static double parse2DoubleVal(string par, bool odx = false)
        {
            NumberStyles style;
            par = getIntStyle(par, out style);
            if (style == NumberStyles.AllowHexSpecifier)
                return Int64.Parse(par, style, CultureInfo.InvariantCulture);
            else
                if (odx)
                {
                    // With odx set, text without a prefix is tried as decimal first and only then
                    // as bare hex: "1A" gives 26, but "10" stays 10 rather than 16.
                    double result;
                    if (double.TryParse(par, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return result;
                    return Int64.Parse(par, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                return double.Parse(par, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Works like parse2DoubleVal without the odx mode, returning false instead of throwing.
        /// </summary>
        public static bool tryParse2DoubleVal(string par, out double result)
        {
            NumberStyles style;
            par = getIntStyle(par, out style);
            if (style == NumberStyles.AllowHexSpecifier)
            {
                bool ret;
                long v;
                ret = Int64.TryParse(par, style, CultureInfo.InvariantCulture, out v);
                // A failed hex parse leaves NaN in result, while a failed decimal parse gets 0
                // from double.TryParse.
                result = ret ? v : double.NaN;
                return ret;
            }
            else
                return double.TryParse(par, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
        /// <summary>
        /// Decimal input uses NumberStyles.Integer, which allows a sign and surrounding white space
        /// but no decimal point, so "1.0" throws FormatException.
        /// </summary>
        public static Int64 parse2IntVal(string par)
        {
            NumberStyles style;
            par = getIntStyle(par, out style);
            return Int64.Parse(par, style, CultureInfo.InvariantCulture);
        }
        public static bool tryParse2IntVal(string par, out Int64 result)
        {
            NumberStyles style;
            par = getIntStyle(par, out style);
            return Int64.TryParse(par, style, CultureInfo.InvariantCulture, out result);
        }
        /// <summary>
        /// Counts trailing zero bits, which is the position of the mask's lowest set bit: 0x0F00
        /// gives 8. A zero mask stops at the 64 limit and gives 64.
        /// </summary>
        public static int getShiftCount(ulong bitmask)
        {
            int shift = 0;
            while (shift < 64 && ((bitmask & 0x1UL) == 0))
            {
                bitmask >>= 1;
                shift++;
            }
            return shift;
        }
        /// <summary>
        /// Returns a mask with the lowest length bits set, so 3 gives 0b111 = 7 and 64 gives all
        /// ones; a length of zero throws.
        /// </summary>
        public static ulong buildBitmask(int length)
        {
            if (length == 0)
                throw new ArgumentOutOfRangeException("length", "must be > 0");
            var ret = 0x1UL;
            while (--length > 0)
            {
                ret = (ret << 1) | 0x1UL;
            }
            return ret;
        }
        /// <summary>
        /// Word-wraps text at spaces. Words are appended with a separating space, and after any
        /// word that pushes the running character count past maxColumns a CRLF is written and the
        /// count restarts, so a line can exceed maxColumns by one word. Spaces are not counted.
        /// With maxColumns 3, "aa bb cc" gives "aa bb\r\ncc". Null or empty text gives an empty
        /// string.
        /// </summary>
        public static string getTrimmedText(string text, int maxColumns)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder sbuilder = new StringBuilder();
            int j = 0; int i = 0;
            while (j++ < text.Split(' ').Length)
            {
                string w = text.Split(' ')[j - 1];
                sbuilder.Append(w);
                i += w.Length;
                // A word ending in a newline already ends its line, so no CRLF is added after it;
                // the count is not reset in that case.
                if (!w.EndsWith("\n") && i > maxColumns)
                {
                    sbuilder.Append("\r\n");
                    i = 0;
                }
                else
                {
                    sbuilder.Append(' ');
                }
            }
            return sbuilder.ToString().Trim();
        }

        #region byte <-> object
        public static bool convertToReference<T>(byte[] data, out T result) where T : class
        {
            return convertToReference<T>(data, 0, out result);
        }
        /// <summary>
        /// Pins the array at offset and marshals a T from that address, so the array from offset on
        /// must hold at least Marshal.SizeOf(T) bytes laid out as T. Returns true whenever it does
        /// not throw, and an offset outside the array throws before marshalling.
        /// </summary>
        public static bool convertToReference<T>(byte[] data, int offset, out T result) where T : class
        {
            unsafe
            {
                fixed (byte* rawdatas = &data[offset])
                {
                    result = (T)Marshal.PtrToStructure((IntPtr)rawdatas, typeof(T));
                }
            }
            return true;
        }
        /// <summary>
        /// Copies the list to an array, marshals T from its start, and hands back any bytes beyond
        /// Marshal.SizeOf(T) as additionalData, which stays null when there are none. An 8-byte T
        /// read from 12 bytes returns 4 extra bytes.
        /// </summary>
        public static bool convertToReference<T>(List<byte> data, out T result, out byte[] additionalData) where T : class
        {
            var ba = data.ToArray();
            additionalData = null;
            var len = Marshal.SizeOf(typeof(T));
            var payloadsz = ba.Length - len;

            // copy struct
            if (!convertToReference(ba, out result))
            {
                return false;
            }
            // additional data
            if (payloadsz > 0)
            {
                additionalData = new byte[payloadsz];
                Buffer.BlockCopy(ba, len, additionalData, 0, payloadsz);
            }
            return true;
        }
        public static byte[] convertToByte<T>(T instance) where T : class
        {
            return convertToByte<T>(instance, null);
        }
        /// <summary>
        /// Serializes instance into a new array of Marshal.SizeOf(T) bytes followed by
        /// additionalBytes, if any. The struct is staged in unmanaged memory, which the finally
        /// block frees even when marshalling throws.
        /// </summary>
        public static byte[] convertToByte<T>(T instance, byte[] additionalBytes) where T : class
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int _size = (ushort)Marshal.SizeOf(typeof(T));
                // additional data size
                int totalsize = _size + (additionalBytes != null ? additionalBytes.Length : 0);

                buffer = Marshal.AllocHGlobal(totalsize);
                // struct to ptr
                Marshal.StructureToPtr(instance, buffer, false);
                byte[] b1 = new byte[totalsize];
                // copy to raw
                Marshal.Copy(buffer, b1, 0, _size);
                // additional data
                if (additionalBytes != null)
                {
                    // append additional data
                    Buffer.BlockCopy(additionalBytes, 0, b1, _size, additionalBytes.Length);
                }
                return b1;
            }
            finally
            {
                // free ptr
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds one HTML table row with each argument in its own cell, so {"a","b"} gives
        /// "&lt;tr&gt;&lt;td&gt;a&lt;/td&gt;&lt;td&gt;b&lt;/td&gt;&lt;/tr&gt;"; a non-empty id
        /// becomes the row's id attribute.
        /// </summary>
        public static string buildHtmlTableLine(string[] args, string id = null)
        {
            StringBuilder b = new StringBuilder();
            b.Append(string.IsNullOrEmpty(id) ? "<tr>" : $"<tr id='{id}'>");
            foreach (string s in args)
            {
                b.Append("<td>" + s + "</td>");
            }
            b.Append("</tr>");
            return b.ToString();
        }
        /// <summary>
        /// Byte size times 8, so BITFIELD reports 64 and unlisted types throw as in getSizeInByte.
        /// </summary>
        public static int getSizeInBit(this DATA_TYPE instance)
        {
            return instance.getSizeInByte() * 8;
        }
        /// <summary>
        /// FLOAT16_IEEE counts as 2 bytes and BITFIELD as 8; any unlisted type throws
        /// NotSupportedException.
        /// </summary>
        public static int getSizeInByte(this DATA_TYPE instance)
        {
            switch (instance)
            {
                case DATA_TYPE.UBYTE:
                case DATA_TYPE.SBYTE:
                    return 1;
                case DATA_TYPE.UWORD:
                case DATA_TYPE.SWORD:
                case DATA_TYPE.FLOAT16_IEEE:
                    return 2;
                case DATA_TYPE.ULONG:
                case DATA_TYPE.SLONG:
                case DATA_TYPE.FLOAT32_IEEE:
                    return 4;
                case DATA_TYPE.A_UINT64:
                case DATA_TYPE.A_INT64:
                case DATA_TYPE.FLOAT64_IEEE:
                case DATA_TYPE.BITFIELD:
                    return 8;
                default:
                    throw new NotSupportedException(instance.ToString());
            }
        }
        /// <summary>
        /// Returns the low size bytes of num. On a little-endian host the most significant byte
        /// comes first, so 0x1234 with size 2 gives {0x12, 0x34}, which is the order arrayToNum
        /// reads. On a big-endian host the loop below writes the least significant byte first,
        /// giving {0x34, 0x12}.
        /// </summary>
        public static byte[] numToArray(this long num, int size)
        {
            var b = new byte[size];
            if (BitConverter.IsLittleEndian)
            {
                int s = size - 1;
                for (int x = s; x >= 0; x--)
                {
                    b[s - x] = (byte)((num >> x * 8) & 0xFF);
                }
                return b;
            }
            for (int i = 0; i < size; i++)
            {
                b[i] = (byte)((num >> i * 8) & 0xFF);
            }
            return b;
        }
        /// <summary>
        /// Reads size bytes from offset as a big-endian number and advances offset by size. For
        /// {0x12, 0x34} with size 2, the first pass shifts by 8 and the second by 0, giving 0x1234.
        /// A size of 8 can yield a negative long.
        /// </summary>
        public static long arrayToNum(this IList<byte> data, ref int offset, int size)
        {
            ulong value = 0;
            int shift = size - 1;
            while (shift-- >= 0)
            {
                // The loop test has already decremented shift, so shift + 1 is the byte's position
                // counted from the least significant end.
                value |= (ulong)data[offset++] << ((shift + 1) * 8);
            }
            return (long)value;
        }
        /// <summary>
        /// Applies bitmask bm to a value of type dt; the default, UInt64.MaxValue, means no mask
        /// and returns the value unchanged. When reading (shiftdown true), the masked field is
        /// shifted down to bit 0. When writing, the value is first shifted up to the mask's lowest
        /// bit. UBYTE 0xB4 with mask 0x30 reads as 0x30 &gt;&gt; 4 = 3, and writing 3 with that
        /// mask gives 0x30.
        /// </summary>
        public static long setBitmask(long i64Value, DATA_TYPE dt, bool shiftdown, ulong bm = UInt64.MaxValue)
        {
            if (bm == UInt64.MaxValue) return i64Value;
            if (!shiftdown) i64Value <<= getShiftCount(bm);
            long ret;
            switch (dt)
            {
                case DATA_TYPE.UBYTE:
                case DATA_TYPE.SBYTE:
                    // Because + binds tighter than &, this ANDs the value with ~0xff plus the
                    // masked low byte. That sum cannot carry, so bits above the byte stay as they
                    // are and the low byte becomes value & mask. The 16- and 32-bit cases work the
                    // same way at their own width.
                    ret = i64Value & (~0xffL) + ((byte)i64Value & ((byte)bm));
                    break;
                case DATA_TYPE.UWORD:
                case DATA_TYPE.SWORD:
                case DATA_TYPE.FLOAT16_IEEE:
                    ret = i64Value & (~0xffffL) + ((ushort)i64Value & ((ushort)bm));
                    break;
                case DATA_TYPE.ULONG:
                case DATA_TYPE.SLONG:
                case DATA_TYPE.FLOAT32_IEEE:
                    ret = i64Value & (~0xffffffffL) + ((uint)i64Value & ((uint)bm));
                    break;
                case DATA_TYPE.A_UINT64:
                case DATA_TYPE.A_INT64:
                case DATA_TYPE.FLOAT64_IEEE:
                    ret = i64Value & (long)bm;
                    break;
                default:
                    throw new NotSupportedException(dt.ToString());
            }
            // shift it down?
            if (shiftdown)
                ret >>= getShiftCount(bm);
            return ret;
        }
        /// <summary>
        /// Reads one value of type dt at offset from unmanaged memory and returns it as a double.
        /// Integer types are sign- or zero-extended to long and passed through setBitmask to
        /// extract the field, while float types return their value without masking. BITFIELD is not
        /// handled here and throws NotSupportedException.
        /// </summary>
        public static double getSingleRawValue(IntPtr buffer, int offset, DATA_TYPE dt, BYTEORDER_TYPE bo, ulong bm = UInt64.MaxValue)
        {
            // Bytes are swapped only when the host is little-endian and the data is MSB_FIRST. On
            // such a host, bytes 12 34 read as UWORD MSB_FIRST come in as 0x3412 and are swapped
            // to 0x1234 = 4660.
            var swapit = BitConverter.IsLittleEndian && bo == BYTEORDER_TYPE.MSB_FIRST;
            long i64Value;
            switch (dt)
            {
                case DATA_TYPE.UBYTE:
                    i64Value = Marshal.ReadByte(buffer, offset);
                    break;
                case DATA_TYPE.SBYTE:
                    i64Value = (sbyte)Marshal.ReadByte(buffer, offset);
                    break;
                case DATA_TYPE.UWORD:
                    i64Value = swapit ? changeEndianess((ushort)Marshal.ReadInt16(buffer, offset)) : (ushort)Marshal.ReadInt16(buffer, offset);
                    break;
                case DATA_TYPE.SWORD:
                    i64Value = (short)(swapit ? changeEndianess((ushort)Marshal.ReadInt16(buffer, offset)) : (ushort)Marshal.ReadInt16(buffer, offset));
                    break;
                case DATA_TYPE.ULONG:
                    i64Value = (uint)(swapit ? (int)changeEndianess((uint)Marshal.ReadInt32(buffer, offset)) : Marshal.ReadInt32(buffer, offset));
                    break;
                case DATA_TYPE.SLONG:
                    i64Value = (int)(swapit ? (int)changeEndianess((uint)Marshal.ReadInt32(buffer, offset)) : Marshal.ReadInt32(buffer, offset));
                    break;
                case DATA_TYPE.A_UINT64:
                    i64Value = (long)(swapit ? (long)changeEndianess((ulong)Marshal.ReadInt64(buffer, offset)) : Marshal.ReadInt64(buffer, offset));
                    break;
                case DATA_TYPE.A_INT64:
                    i64Value = (long)(swapit ? (long)changeEndianess((ulong)Marshal.ReadInt64(buffer, offset)) : Marshal.ReadInt64(buffer, offset));
                    break;
                case DATA_TYPE.FLOAT32_IEEE:
                    return BitConverter.ToSingle(BitConverter.GetBytes((uint)(swapit ? (int)changeEndianess((uint)Marshal.ReadInt32(buffer, offset)) : Marshal.ReadInt32(buffer, offset))), 0);
                case DATA_TYPE.FLOAT64_IEEE:
                    return BitConverter.ToDouble(BitConverter.GetBytes((ulong)(swapit ? (long)changeEndianess((ulong)Marshal.ReadInt64(buffer, offset)) : Marshal.ReadInt64(buffer, offset))), 0);
                default:
                    throw new NotSupportedException(dt.ToString());
            }
            return setBitmask(i64Value, dt, true, bm);
        }
        /// <summary>
        /// Does the same as the IntPtr overload but reads from a managed array with BitConverter,
        /// which throws when fewer bytes than needed follow offset. BITFIELD is accepted by first
        /// mapping it to an unsigned type.
        /// </summary>
        public static double getSingleRawValue(this byte[] buffer, int offset, DATA_TYPE dt, BYTEORDER_TYPE bo, ulong bm = UInt64.MaxValue, int bitfieldLen = 1)
        {
            var swapit = BitConverter.IsLittleEndian && bo == BYTEORDER_TYPE.MSB_FIRST;
            long i64Value;
            if (dt == DATA_TYPE.BITFIELD)
            {
                if (bitfieldLen < 1 || bitfieldLen > 64) throw new ArgumentException(String.Format("Length {0} not supported", bitfieldLen), "bitfieldLen");
                // Picks the smallest unsigned type that holds bitfieldLen bits, so 12 bits read as
                // UWORD and 33 bits as A_UINT64; lengths outside 1..64 throw.
                if (bitfieldLen <= 8) dt = DATA_TYPE.UBYTE;
                else if (bitfieldLen <= 16) dt = DATA_TYPE.UWORD;
                else if (bitfieldLen <= 32) dt = DATA_TYPE.ULONG;
                else dt = DATA_TYPE.A_UINT64;
            }
            switch (dt)
            {
                case DATA_TYPE.UBYTE:
                    i64Value = buffer[offset];
                    break;
                case DATA_TYPE.SBYTE:
                    i64Value = (sbyte)buffer[offset];
                    break;
                case DATA_TYPE.UWORD:
                    i64Value = swapit ? changeEndianess(BitConverter.ToUInt16(buffer, offset)) : BitConverter.ToUInt16(buffer, offset);
                    break;
                case DATA_TYPE.SWORD:
                    i64Value = (short)(swapit ? changeEndianess(BitConverter.ToUInt16(buffer, offset)) : BitConverter.ToUInt16(buffer, offset));
                    break;
                case DATA_TYPE.ULONG:
                    i64Value = swapit ? changeEndianess(BitConverter.ToUInt32(buffer, offset)) : BitConverter.ToUInt32(buffer, offset);
                    break;
                case DATA_TYPE.SLONG:
                    i64Value = (int)(swapit ? changeEndianess(BitConverter.ToUInt32(buffer, offset)) : BitConverter.ToUInt32(buffer, offset));
                    break;
                case DATA_TYPE.A_UINT64:
                    i64Value = (long)(swapit ? changeEndianess(BitConverter.ToUInt64(buffer, offset)) : BitConverter.ToUInt64(buffer, offset));
                    break;
                case DATA_TYPE.A_INT64:
                    i64Value = (long)(swapit ? changeEndianess(BitConverter.ToUInt64(buffer, offset)) : BitConverter.ToUInt64(buffer, offset));
                    break;
                case DATA_TYPE.FLOAT32_IEEE:
                    return BitConverter.ToSingle(BitConverter.GetBytes(swapit ? changeEndianess(BitConverter.ToUInt32(buffer, offset)) : BitConverter.ToUInt32(buffer, offset)), 0);
                case DATA_TYPE.FLOAT64_IEEE:
                    return BitConverter.ToDouble(BitConverter.GetBytes(swapit ? changeEndianess(BitConverter.ToUInt64(buffer, offset)) : BitConverter.ToUInt64(buffer, offset)), 0);
                default:
                    throw new NotSupportedException(dt.ToString());
            }
            return setBitmask(i64Value, dt, true, bm);
        }
        /// <summary>
        /// Reverses getSingleRawValue for writing. It clamps rawValue to the range of dt, casts it,
        /// shifts it into the mask position with setBitmask, and gets the bytes in host order,
        /// reversing them when the requested byte order differs. BITFIELD maps to an unsigned type
        /// by bitfieldLen, as on reading.
        /// </summary>
        public static byte[] getSingleRawValueBuffer(double rawValue, DATA_TYPE dt, BYTEORDER_TYPE bo, ulong bm = UInt64.MaxValue, int bitfieldLen = 1)
        {
            if (dt == DATA_TYPE.BITFIELD)
            {
                if (bitfieldLen < 1 || bitfieldLen > 64) throw new ArgumentException(String.Format("Length {0} not supported", bitfieldLen), "bitfieldLen");
                if (bitfieldLen <= 8) dt = DATA_TYPE.UBYTE;
                else if (bitfieldLen <= 16) dt = DATA_TYPE.UWORD;
                else if (bitfieldLen <= 32) dt = DATA_TYPE.ULONG;
                else dt = DATA_TYPE.A_UINT64;
            }
            byte[] ret;
            byte u;
            switch (dt)
            {
                case DATA_TYPE.UBYTE:
                    // Clamping keeps the cast in range, so 300 as UBYTE becomes 255 and -5 becomes
                    // 0; the cast truncates any fraction.
                    u = (byte)Math.Max(0, Math.Min(rawValue, byte.MaxValue));
                    u = (byte)setBitmask(u, dt, false, bm);
                    ret = new byte[] { u };
                    break;
                case DATA_TYPE.SBYTE:
                    u = (byte)Math.Max(sbyte.MinValue, Math.Min(rawValue, sbyte.MaxValue));
                    u = (byte)setBitmask(u, dt, false, bm);
                    ret = new byte[] { u }; // move bits if neccessary
                    break;
                case DATA_TYPE.UWORD:
                    var nu16 = (ushort)Math.Max(0, Math.Min(rawValue, ushort.MaxValue));
                    nu16 = (ushort)setBitmask(nu16, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(nu16);
                    break;
                case DATA_TYPE.SWORD:
                    var ni16 = (Int16)Math.Max(Int16.MinValue, Math.Min(rawValue, Int16.MaxValue));
                    ni16 = (Int16)setBitmask(ni16, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(ni16);
                    break;
                case DATA_TYPE.ULONG:
                    var nu = (uint)Math.Max(0, Math.Min(rawValue, uint.MaxValue));
                    nu = (uint)setBitmask(nu, dt, false, bm);  // move bits if neccessary
                    ret = BitConverter.GetBytes(nu);
                    break;
                case DATA_TYPE.SLONG:
                    var ni = (Int32)Math.Max(Int32.MinValue, Math.Min(rawValue, Int32.MaxValue));
                    ni = (Int32)setBitmask(ni, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(ni);
                    break;
                case DATA_TYPE.A_UINT64:
                    var n = (ulong)Math.Max(0, Math.Min(rawValue, ulong.MaxValue));
                    n = (ulong)setBitmask((long)n, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(n);
                    break;
                case DATA_TYPE.A_INT64:
                    var ni64 = (long)Math.Max(long.MinValue, Math.Min(rawValue, long.MaxValue));
                    ni64 = setBitmask(ni64, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(ni64);
                    break;
                case DATA_TYPE.FLOAT32_IEEE:
                    // Clamping to the float range stops a large finite double from becoming
                    // infinity when narrowed; the mask then applies to the float's raw bits.
                    rawValue = Math.Max(Single.MinValue, Math.Min(rawValue, Single.MaxValue));
                    uint ns = BitConverter.ToUInt32(BitConverter.GetBytes(((float)rawValue)), 0);
                    ns = (uint)setBitmask(ns, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(ns);
                    break;
                case DATA_TYPE.FLOAT64_IEEE:
                    rawValue = Math.Max(double.MinValue, Math.Min(rawValue, double.MaxValue));
                    ulong d64 = BitConverter.ToUInt64(BitConverter.GetBytes(((double)rawValue)), 0);
                    d64 = (ulong)setBitmask((long)d64, dt, false, bm); // move bits if neccessary
                    ret = BitConverter.GetBytes(d64);
                    break;
                default:
                    throw new NotSupportedException(dt.ToString());
            }
            // A single byte needs no reordering. UWORD 0x1234 gives {0x34, 0x12} on a
            // little-endian host and, for MSB_FIRST, is reversed to {0x12, 0x34}.
            if (ret.Length > 1)
            {
                if ((BitConverter.IsLittleEndian && bo == BYTEORDER_TYPE.MSB_FIRST)
                    || (!BitConverter.IsLittleEndian && bo == BYTEORDER_TYPE.MSB_LAST))
                {
                    Array.Reverse(ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Reverses the bit order of a byte using 64-bit multiply-and-mask arithmetic, so 0x01
        /// gives 0x80 and 0x0F gives 0xF0.
        /// </summary>
        public static byte reverse(byte b)
        {
            return (byte)(((b * 0x80200802UL) & 0x0884422110UL) * 0x0101010101UL >> 32);
        }
        /// <summary>
        /// Opens file for reading, trying first a read-only view stream over a memory mapping of
        /// the whole file. On success the caller owns both the stream and mmHandle and must dispose
        /// both. On any failure, for example an empty file that cannot be mapped, the partly
        /// created mapping is disposed, mmHandle is set to null, and a FileStream is returned
        /// instead.
        /// </summary>
        public static Stream tryGetMemoryMappedStream(String file, out MemoryMappedFile mmHandle)
        {
            mmHandle = null;
            try
            {
                mmHandle = MemoryMappedFile.CreateFromFile(file);
                FileInfo fi = new FileInfo(file);
                var stream = mmHandle.CreateViewStream(0, fi.Length, MemoryMappedFileAccess.Read);
                return stream;
            }
            catch
            {
                mmHandle?.Dispose();
                mmHandle = null;
                // FileShare.None blocks other opens of the file while the stream is held; errors
                // here, such as a missing file, reach the caller.
                return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None, 8, FileOptions.RandomAccess);
            }
        }
        /// <summary>
        /// Returns the system's serial port names. With checkForOpen, each port is briefly opened
        /// and closed, and ports that fail to open, for example because another process holds them,
        /// are dropped; only this filtered list is sorted. Any failure while listing yields an
        /// empty list.
        /// </summary>
        public static IList<string> getAvailableCOMPorts(bool checkForOpen = true)
        {
            try
            {
                List<string> ports = SerialPort.GetPortNames().ToList();
                if (!checkForOpen) return ports;
                // Walking backwards keeps RemoveAt from shifting ports that have not been checked
                // yet.
                for (int i = ports.Count - 1; i >= 0; i--)
                {
                    string p = ports[i];
                    SerialPort sp = null;
                    try
                    {
                        // try to open port
                        sp = new SerialPort(p) { ReadTimeout = 10, WriteTimeout = 10 };
                        sp.Open();
                    }
                    catch
                    {
                        // not openable, maybe busy or not available
                        ports.RemoveAt(i);
                        continue;
                    }
                    finally
                    {
                        // Dispose closes a port that did open, so the check leaves no port held.
                        sp?.Dispose();
                    }
                }
                // Default string sorting puts "COM10" before "COM2".
                ports.Sort();
                return ports;
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
