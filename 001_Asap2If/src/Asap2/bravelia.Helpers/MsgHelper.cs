/*
 * Three message severities, numbered 0 to 2 in declared order.
 */
namespace bravelia.Helpers
{
    public enum MessageType
    {
        Info,
        Warning,
        Error
    }
}
