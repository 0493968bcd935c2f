internal static class MiscStrings
{
	internal static readonly string MiscString1 = ResourceStringLoader.pv(24546);
}
