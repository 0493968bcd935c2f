/// <summary>An entry of the CCP configuration (ConfigHolder); the first commit names the type only.</summary>
internal class ConfigEntry
{
}
