partial class ConfigHolder
{
    private static ConfigEntry[] entries;

    private static ConfigEntry[] alternateEntries;
}
