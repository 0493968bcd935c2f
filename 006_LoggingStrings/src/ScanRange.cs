internal class ScanRange
{
	internal bool IsEnabled;

	internal uint StartAddress = uint.MaxValue;

	internal uint EndAddress = uint.MaxValue;

	internal uint Size => EndAddress - StartAddress;
}
