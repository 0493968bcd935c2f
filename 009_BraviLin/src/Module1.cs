/// <summary>
/// Declares an empty internal class with no members of its own.
/// </summary>
internal class Module1
{
}
