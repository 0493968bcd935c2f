internal partial class ResponseCodes
{
    /// <summary>
    /// Two adjacent marker values, 128 and 129, kept as private constants.
    /// </summary>
    private const int MarkerCode = 128;
    private const int MarkerCodeAlternate = 129;

    public ResponseCodes()
    {
    }
}
