internal class PayloadBytes
{
	internal static readonly byte[] PayloadOne;

	internal static readonly byte[] PayloadTwo;

	internal static readonly byte[] PayloadThree;

	internal static readonly byte[] PayloadFour;

	public PayloadBytes()
	{
	}
}
