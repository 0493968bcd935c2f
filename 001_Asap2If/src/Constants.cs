/*
 * Central constants shared by the helper code: category and description texts, A2L element names,
 * streaming and compression limits, text format templates and delimiter character sets. Every
 * value is a compile-time constant or a static readonly field, so the class holds no changing
 * state.
 */
namespace bravelia.Helpers
{
	public static class Constants
	{
		#region Category
		public const string CATData = "Data";
		public const string CATDataXCPplus = "Data.XCPpLus";
		public const string CATDataLimit = "Data.Limit";
		public const string CATDataLink = "Data.Link";
		public const string CATNavigation = "Navigation";
		#endregion

		#region description
		public const string DESCTagProperty = "This property may be used to bind any user reference to this instance.";
		#endregion

		#region A2L
		public const string SHORT_NAME = "SHORT-NAME";
		public const string LONG_NAME = "LONG-NAME";
		public const string DESC = "DESC";
        #endregion

        #region streamer
        public const int FILE_CACHE = 1048576;      // cache 1MB
		public const int MAX_POINTS_IN_MEMORY = 1;
		public const int MAX_FRAMES_IN_MEMORY = 1;
        #endregion

        #region ZLIB
        /// <summary>
        /// A static readonly array rather than a const, because C# allows no array constants.
        /// </summary>
        public static readonly byte[] ZLIB_HEADER = new byte[] { 0x78, 0x01 };
		/// <summary>
		/// 4 * 1024 * 1024 = 4,194,304 bytes.
		/// </summary>
		public const int MAX_UNCOMPRESSED_ZIP = 1024 * 1024 * 4;
        #endregion

        /// <summary>
        /// Not a number constant String
        /// </summary>
        internal const string NOT_A_NUMBER = "NaN";

		/// <summary>
		/// hex format
		/// </summary>
		internal const string HEX_FMT = "0x{0:X}";

		/// <summary>
		/// defines the output format
		/// </summary>
		internal const string POINT_STR_FMT = "[{0}/{1}]";

		#region IFs
		public static readonly char[] CRLF_DELIMITER = { '\r', '\n' };
		public static readonly char[] WS_DELIMITER = { ' ', '\t' };
		#endregion
    }
}
