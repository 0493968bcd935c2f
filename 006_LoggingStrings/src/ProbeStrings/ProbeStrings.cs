internal static class ProbeStrings
{
	public static readonly string ProbeString1 = ResourceStringLoader.pv(24528);

	public static readonly string ProbeString2 = ResourceStringLoader.pv(24481);

	public static readonly string ProbeString3 = ResourceStringLoader.pv(24498);

	public static readonly string ProbeString4 = ResourceStringLoader.pv(24451);

	public static readonly string ProbeString5 = ResourceStringLoader.pv(24172);

	public static readonly string ProbeString6 = ResourceStringLoader.pv(24176);

	public static readonly string ProbeString7 = ResourceStringLoader.pv(24154);

	public static readonly string ProbeString8 = ResourceStringLoader.pv(24107);

	public static readonly string ProbeString9 = ResourceStringLoader.pv(24117);

	public static readonly string ProbeString10 = ResourceStringLoader.pv(24068);

	public static readonly string ProbeString11 = ResourceStringLoader.pv(24528);

	public static readonly string ProbeString12 = ResourceStringLoader.pv(24089);

	public static readonly string ProbeString13 = ResourceStringLoader.pv(24297);

	public static readonly string ProbeString14 = ResourceStringLoader.pv(24313);

	public static readonly string ProbeString15 = ResourceStringLoader.pv(24266);

	public static readonly string ProbeString16 = ResourceStringLoader.pv(24276);

	public static readonly string ProbeString17 = ResourceStringLoader.pv(24230);

	public static readonly string ProbeString18 = ResourceStringLoader.pv(24240);

	public static readonly string ProbeString19 = ResourceStringLoader.pv(24194);

	public static readonly string ProbeString20 = ResourceStringLoader.pv(24209);

	public static readonly string ProbeString21 = ResourceStringLoader.pv(23904);

	public static readonly string ProbeString22 = ResourceStringLoader.pv(23922);

	public static readonly string ProbeString23 = ResourceStringLoader.pv(23900);

	public static readonly string ProbeString24 = ResourceStringLoader.pv(23891);

	public static readonly string ProbeString25 = ResourceStringLoader.pv(23869);

	public static readonly string ProbeString26 = ResourceStringLoader.pv(23820);

	public static readonly string ProbeString27 = ResourceStringLoader.pv(23838);

	public static readonly string ProbeString28 = ResourceStringLoader.pv(24047);
}
