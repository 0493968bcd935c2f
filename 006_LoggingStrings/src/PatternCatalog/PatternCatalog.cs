internal class PatternCatalog
{
	internal class PatternEntry
	{
		internal string Pattern;

		internal string Mask;

		public PatternEntry()
		{
		}
	}

	internal class PatternData
	{
		internal static PatternCatalog.PatternEntry[] Patterns = new PatternCatalog.PatternEntry[]
		{
			new PatternCatalog.PatternEntry
			{
				Pattern = ResourceStringLoader.pv(21722),
				Mask = ResourceStringLoader.pv(21677)
			},
			new PatternCatalog.PatternEntry
			{
				Pattern = ResourceStringLoader.pv(21690),
				Mask = ResourceStringLoader.pv(21645)
			}
		};
	}
}
