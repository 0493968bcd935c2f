/// <summary>
/// Declares an empty static class with no members.
/// </summary>
internal static class Module1
{
}
