internal class SignatureBytes
{
	internal static readonly byte[] SignatureBlob;

	public SignatureBytes()
	{
	}
}
