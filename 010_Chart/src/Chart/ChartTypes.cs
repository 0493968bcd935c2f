using System;

namespace welsaLix.Chart
{
    /// <summary>
    /// Minimum and maximum of a value range.
    /// </summary>
    internal struct DataLimits
    {
        internal double Min;

        internal double Max;

        internal DataLimits(double min, double max)
        {
            this.Min = min;
            this.Max = max;
        }

        /// <summary>
        /// Gets the width of the range.
        /// </summary>
        internal double Diff => this.Max - this.Min;
    }

    /// <summary>
    /// Y bounds of a series: the preset (full scale) and the data in the view.
    /// </summary>
    internal struct SeriesBounds
    {
        internal DataLimits Preset;

        internal DataLimits Data;
    }

    /// <summary>
    /// How the samples of a series are joined.
    /// </summary>
    public enum DrawMode
    {
        Continuous,
        Step
    }

    /// <summary>
    /// Marker drawn at each sample.
    /// </summary>
    public enum MarkerStyle
    {
        None,
        Triangle,
        Rectangle,
        FilledCircle
    }

    /// <summary>
    /// A point in chart or screen units, free of WPF types.
    /// </summary>
    internal struct ChartPoint
    {
        internal readonly double X;

        internal readonly double Y;

        internal ChartPoint(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public static implicit operator ChartPoint(System.Windows.Point p) => new ChartPoint(p.X, p.Y);

        public static implicit operator System.Windows.Point(ChartPoint p) => new System.Windows.Point(p.X, p.Y);
    }

    /// <summary>
    /// An RGB colour of the series palette, free of WPF types.
    /// </summary>
    internal struct ChartColor
    {
        internal readonly byte R;

        internal readonly byte G;

        internal readonly byte B;

        private ChartColor(byte r, byte g, byte b)
        {
            this.R = r;
            this.G = g;
            this.B = b;
        }

        internal static ChartColor FromRgb(byte r, byte g, byte b) => new ChartColor(r, g, b);

        /// <summary>
        /// Gets the perceived brightness (0..255).
        /// </summary>
        internal double Brightness => 0.299 * this.R + 0.587 * this.G + 0.114 * this.B;

        /// <summary>
        /// Gets this colour scaled towards black by the given factor.
        /// </summary>
        internal ChartColor Darker(double factor) => new ChartColor((byte)(this.R * factor), (byte)(this.G * factor), (byte)(this.B * factor));

        public static implicit operator System.Windows.Media.Color(ChartColor c) => System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);
    }

    /// <summary>
    /// Constant table of the chart (palette entries and value sentinels); only the ids the chart uses.
    /// </summary>
    internal static class Numbers
    {
        /// <summary>
        /// Gets an integer constant: 32 = palette length, 33..60 = palette RGB components.
        /// </summary>
        internal static int GetInt(int id)
        {
            switch (id)
            {
                case 32: return 11;
                // 0: red (33,34,35)
                case 33: return 220;
                case 34: return 0;
                case 35: return 0;
                // 1: green (36,37,38)
                case 36: return 0;
                case 37: return 140;
                case 38: return 0;
                // 2: blue (39,40,23), 6: teal (39,49,50)
                case 39: return 0;
                case 40: return 0;
                case 23: return 230;
                // 3: orange (41,42,43)
                case 41: return 255;
                case 42: return 140;
                case 43: return 0;
                // 4: cyan (0,44,45)
                case 44: return 170;
                case 45: return 210;
                // 5: magenta (46,47,48)
                case 46: return 200;
                case 47: return 0;
                case 48: return 200;
                case 49: return 128;
                case 50: return 128;
                // 7: brown (51,52,53)
                case 51: return 140;
                case 52: return 70;
                case 53: return 20;
                // 8: olive (54,55,56)
                case 54: return 128;
                case 55: return 128;
                case 56: return 0;
                // 9: navy (0,34,57)
                case 57: return 128;
                // 10: purple (58,59,60)
                case 58: return 110;
                case 59: return 50;
                case 60: return 190;
            }
            throw new ArgumentOutOfRangeException(nameof(id));
        }

        /// <summary>
        /// Gets a double constant: 13 = start of a minimum search, 14 = start of a maximum search, 15 = "no previous value".
        /// </summary>
        internal static double GetDouble(int id)
        {
            switch (id)
            {
                case 13: return double.MaxValue;
                case 14: return double.MinValue;
                case 15: return double.NaN;
            }
            throw new ArgumentOutOfRangeException(nameof(id));
        }
    }
}
