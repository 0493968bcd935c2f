using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace welsaLix.Chart
{
    /// <summary>
    /// Extension methods of the chart.
    /// </summary>
    internal static class ChartExtensions
    {
        /// <summary>
        /// Formats a value with the given count of decimals.
        /// </summary>
        internal static string FormatDouble(this double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return value.ToString(CultureInfo.InvariantCulture);
            return value.ToString("F" + System.Math.Max(0, System.Math.Min(15, decimals)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the palette colour of a series colour index.
        /// </summary>
        internal static Color ToColor(this int colorIndex, bool darkMode) => ChartContext.GetColor(colorIndex, darkMode);

        /// <summary>
        /// Gets a brush of the darkened palette colour (text on a colour tag).
        /// </summary>
        internal static Brush ToDarkerBrush(this int colorIndex, bool darkMode)
        {
            var color = ChartContext.GetColor(colorIndex, darkMode);
            return new SolidColorBrush(color.Brightness > 128 ? color.Darker(0.3) : ChartColor.FromRgb(255, 255, 255));
        }
    }
}

/// <summary>
/// Extension of the chart canvases (global namespace, as ChartCanvasBase).
/// </summary>
internal static class ChartCanvasExtensions
{
    /// <summary>
    /// Gets the element or its nearest parent of the given type (the control that hosts a canvas).
    /// </summary>
    internal static T Cast<T>(this DependencyObject element) where T : DependencyObject => welsaLix.Chart.UiHelper.VisualUpwardSearch<T>(element);
}
