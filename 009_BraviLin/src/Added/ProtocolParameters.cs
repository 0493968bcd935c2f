namespace welsaLix.Updater.Common
{
    /// <summary>
    /// Protocol family names of the legacy flash-library argument text (first line, "master_" prefixed for a slave unit).
    /// </summary>
    public static class ProtocolParameters
    {
        public const string PROTOCOL_FAMILY_READ = "read";
        public const string PROTOCOL_FAMILY_WRITE = "write";
        public const string PROTOCOL_FAMILY_SUPERVISOR = "supervisor";
    }
}
