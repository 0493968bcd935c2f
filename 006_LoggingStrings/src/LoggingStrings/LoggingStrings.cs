internal static class LoggingStrings
{
	public static readonly string LoggingString1 = ResourceStringLoader.pv(24569);

	public static readonly string LoggingString2 = ResourceStringLoader.pv(24567);

	public static readonly string LoggingString3 = ResourceStringLoader.pv(24517);

	public static readonly string LoggingString4 = ResourceStringLoader.pv(24541);

	public static readonly string LoggingString5 = ResourceStringLoader.pv(24532);
}
