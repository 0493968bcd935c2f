using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Defines a collection of limits by unit.
/// </summary>
internal sealed class LimitsByUnit : SortedList<string, LimitsEntry>
{
}
