using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Defines a collection of limits by unit.
/// </summary>
internal sealed class LimitsByUnit : SortedList<string, LimitsEntry>
{
    /// <summary>
    /// Sets the manual axis domain of a unit.
    /// </summary>
    /// <param name="unit">Unit.</param>
    /// <param name="min">Axis minimum.</param>
    /// <param name="max">Axis maximum.</param>
    internal void SetAxisDomain(string unit, double min, double max)
    {
        // Min and Max are ordered first, so swapped arguments give the same domain. A null unit is
        // stored under the empty key, matching the empty unit LineSeries keeps for null.
        var limits = new welsaLix.Chart.DataLimits(System.Math.Min(min, max), System.Math.Max(min, max));
        this[unit ?? string.Empty] = new LimitsEntry(ref limits, GetIncrement(limits.Diff));
    }

    /// <summary>
    /// Gets a step for the axis setting: a tenth of the range's decade.
    /// </summary>
    /// <param name="range">Width of the range.</param>
    internal static double GetIncrement(double range)
    {
        // Zero, negative, NaN and infinite widths fall back to a step of 1.
        if (!(range > 0) || double.IsInfinity(range))
            return 1.0;
        // For a width of 250: Log10 is 2.39, floor gives 2, minus 1 gives 10^1 = 10.
        return System.Math.Pow(10, System.Math.Floor(System.Math.Log10(range)) - 1);
    }
}
