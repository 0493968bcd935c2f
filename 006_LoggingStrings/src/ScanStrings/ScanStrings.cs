internal static class ScanStrings
{
	public static readonly string ScanString1 = ResourceStringLoader.pv(24057);

	public static readonly string ScanString2 = ResourceStringLoader.pv(24048);

	public static readonly string ScanString3 = ResourceStringLoader.pv(24015);

	public static readonly string ScanString4 = ResourceStringLoader.pv(24006);

	public static readonly string ScanString5 = ResourceStringLoader.pv(24029);

	public static readonly string ScanString6 = ResourceStringLoader.pv(24020);

	public static readonly string ScanString7 = ResourceStringLoader.pv(23968);

	public static readonly string ScanString8 = ResourceStringLoader.pv(23999);

	public static readonly string ScanString9 = ResourceStringLoader.pv(23947);

	public static readonly string ScanString10 = ResourceStringLoader.pv(23937);

	public static readonly string ScanString11 = ResourceStringLoader.pv(23967);

	public static readonly string ScanString12 = ResourceStringLoader.pv(23957);

	public static readonly string ScanString13 = ResourceStringLoader.pv(23955);

	public static readonly string ScanString14 = ResourceStringLoader.pv(23652);
}
