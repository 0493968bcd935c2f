namespace welsaLixChartLib
{
    /// <summary>
    /// One recorded channel as read from a file: what the chart shows of it.
    /// </summary>
    public sealed class RecordedChannel
    {
        /// <summary>Channel (measurement) name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Description (comment) of the channel.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>Physical unit.</summary>
        public string Unit { get; set; } = string.Empty;

        /// <summary>Decimal count for display.</summary>
        public int DecimalCount { get; set; } = 3;

        /// <summary>Preset minimum (full scale); NaN if unknown.</summary>
        public double Min { get; set; } = double.NaN;

        /// <summary>Preset maximum (full scale); NaN if unknown.</summary>
        public double Max { get; set; } = double.NaN;

        /// <summary>Sample times in seconds (ascending).</summary>
        public double[] Times { get; set; } = new double[0];

        /// <summary>Physical sample values, one per time.</summary>
        public double[] Values { get; set; } = new double[0];
    }
}
