using System.Collections.Generic;

internal class ScanSession
{
	internal bool IsActive;

	internal string Label;

	internal uint Offset;

	internal uint Limit;

	internal List<ScanRange> Ranges;

	public ScanSession()
	{
		IsActive = bw.pz(4) != 0;
		Label = string.Empty;
		Limit = uint.MaxValue;
		Ranges = new List<ScanRange>();
	}
}
