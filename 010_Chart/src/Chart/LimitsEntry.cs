using welsaLix.Chart;

/// <summary>
/// Defines the axis limits kept for a unit.
/// </summary>
internal sealed class LimitsEntry
{
    public bool IsFixed;
    public bool IsVisible;
    private readonly double increment;
    public DataLimits Limits;

    /// <summary>
    /// Gets the increment.
    /// </summary>
    public double Increment
    {
        get
        {
            return this.increment;
        }
    }

    /// <summary>
    /// Create a new instance of LimitsEntry class.
    /// </summary>
    /// <param name="yLimits">Y limits.</param>
    /// <param name="increment">Increment.</param>
    public LimitsEntry(ref DataLimits yLimits, double increment)
    {
        // A new entry always starts fixed; IsVisible keeps its default false.
        this.IsFixed = true;
        this.Limits = yLimits;
        // The increment is set only here, at construction; changing Limits later leaves it as
        // computed for the original range.
        this.increment = increment;
    }
}
