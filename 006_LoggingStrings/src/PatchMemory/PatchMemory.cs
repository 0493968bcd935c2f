internal partial class PatchMemory
{
	internal class PatchRegion
	{
		internal byte marker = (byte)bw.pz(47);

		internal uint startAddress = uint.MaxValue;

		internal uint endPattern = uint.MaxValue;

		internal uint physicalEnd = uint.MaxValue;

		internal bool Is16byteAligned
		{
			get
			{
				return (startAddress & bw.pz(18)) == bw.pz(0);
			}
		}

		internal uint PhysicalStartAddress => startAddress + OffsetAddress;

		internal uint EndAddress => EndPatternAddress + (uint)bw.pz(6);

		internal uint PhysicalEndAddress => physicalEnd + (uint)bw.pz(6);

		internal bool HaveValidEndPattern => (int)endPattern == bw.pz(45);

		internal uint EndPatternAddress => PatchMemory.ToLogicalAddress(physicalEnd);

		internal uint OffsetAddress => physicalEnd - EndPatternAddress;

		internal uint Size => EndAddress - startAddress;

		public PatchRegion()
		{
		}
	}

	private const uint FillPattern = 3735928559u;

	private static string statusText;

	public PatchMemory()
	{
	}
}
