internal partial class ProtocolConfig
{
    private static string lastMessage;
    internal static readonly uint StandardRequestId;
    internal static readonly uint ExtendedRequestId;
    private static bool isEnabled;
    private static uint lastRequestId;
    private static byte lastResponseCode;

    public ProtocolConfig()
    {
    }

    /// <summary>
    /// Both request ids and the starting state come from NumericConstants, so that table must load
    /// before ProtocolConfig is first used. Helper passes StandardRequestId or ExtendedRequestId to
    /// Configure.
    /// </summary>
    static ProtocolConfig()
    {
        lastMessage = string.Empty;
        StandardRequestId = (uint)NumericConstants.GetInt(16);
        ExtendedRequestId = (uint)NumericConstants.GetInt(17);
        isEnabled = NumericConstants.GetInt(1) != 0;
        lastRequestId = (uint)NumericConstants.GetInt(0);
        lastResponseCode = (byte)NumericConstants.GetInt(0);
    }
}
