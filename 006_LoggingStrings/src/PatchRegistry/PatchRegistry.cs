internal class PatchRegistry
{
	internal class RegionState
	{
		internal bool IsValid;

		internal uint[] Offsets;

		internal uint StartOffset;

		internal uint EndOffset;

		internal uint Length;

		internal uint Checksum;

		internal uint Timestamp;

		internal int Hits;

		internal uint Flags;

		public RegionState()
		{
		}
	}

	private const int Capacity = 100;

	internal static PatchMemory.PatchRegion PrimaryRegion = new PatchMemory.PatchRegion();

	internal static PatchMemory.PatchRegion SecondaryRegion = new PatchMemory.PatchRegion();

	internal static PatchMemory.PatchRegion[] PrimaryRegions = new PatchMemory.PatchRegion[bw.pz(8)];

	internal static PatchMemory.PatchRegion[] SecondaryRegions = new PatchMemory.PatchRegion[bw.pz(6)];

	public PatchRegistry()
	{
	}
}
