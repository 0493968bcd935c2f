// The obfuscator's lookups of this part (their encrypted tables are not in the repo): only the ids used, values worked out from their use.
internal static class bw
{
	internal static int pz(int id)
	{
		switch (id)
		{
			case 0: return 0;                          // PatchRegion.Is16byteAligned: masked low bits == 0
			case 4: return 1;                          // ScanSession.IsActive = pz(4) != 0: a new session is active
			case 6: return 4;                          // PatchRegion end pattern: one uint (4 bytes) past its address; SecondaryRegions count
			case 8: return 8;                          // PatchRegistry.PrimaryRegions count
			case 18: return 0xF;                       // PatchRegion.Is16byteAligned: low 4 address bits
			case 45: return unchecked((int)0xDEADBEEF); // PatchRegion.HaveValidEndPattern: the fill pattern word
			case 47: return 0xFF;                      // PatchRegion.marker: erased flash byte
			default: throw new System.ArgumentOutOfRangeException("id");
		}
	}
}

internal static class ResourceStringLoader
{
	// the strings themselves are gone with the encrypted resource: each id gives its own name, PatchType ids their type names
	internal static string pv(int id)
	{
		switch (id)
		{
			case 24346: return "FAST_LOGGER";
			case 24558: return "LIVE_TUNING";
			default: return "#" + id;
		}
	}
}

internal partial class PatchMemory
{
	// logical (file) address of a physical address: the segment nibble stripped (0x80000000/0xA0000000 cached/uncached views)
	internal static uint ToLogicalAddress(uint physicalAddress)
	{
		return physicalAddress & 0x0FFFFFFFu;
	}
}
