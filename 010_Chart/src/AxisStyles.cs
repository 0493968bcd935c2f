/*
 * Draws a horizontal x axis for one series collection into the canvas's content visual: a
 * baseline, evenly spaced ticks with value labels, the collection's name on a row below them, and
 * optionally a boxed crosshair value. Each call clears and rebuilds the whole drawing, so it must
 * be repeated whenever the width, limits, viewport or theme change. The static brushes and pens
 * serve the light theme, while dark mode uses Gainsboro.
 */
using System.Windows;
using System.Windows.Media;

internal sealed class AxisStyles : ChartCanvasBase
{
    private static readonly Brush _Brush1, _Brush2;
    private static readonly Pen _Pen1, _Pen2;

    public AxisStyles()
    {
    }

    static AxisStyles()
    {
        _Brush1 = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21));
        _Brush2 = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));
        _Pen1 = new Pen(_Brush1, 1.0);
        _Pen2 = new Pen(_Brush2, 1.0);
    }


    /// <summary>
    /// Draws the x axis of one file: scale steps with values, the crosshair value and the file name
    /// </summary>
    /// <param name="chart">Chart the axis belongs to</param>
    /// <param name="series">Series of the file</param>
    /// <param name="steps">Count of scale steps</param>
    /// <param name="darkMode">Dark mode flag</param>
    internal void RedrawControl(welsaLix.Chart.GLChart chart, welsaLix.Chart.SeriesCollection series, uint steps, bool darkMode)
    {
        ContentVisual.Children.Clear();
        // Returns after clearing, which leaves the axis blank; with steps at zero the tick
        // position ActualWidth * i / steps would be NaN.
        if (ActualWidth <= 0 || steps == 0)
            return;

        var limits = chart.ChartData.GetXLimits(series);
        var brush = darkMode ? Brushes.Gainsboro : _Brush1;
        var pen = darkMode ? new Pen(Brushes.Gainsboro, 1.0) : _Pen1;
        // Pixels per DIP lets FormattedText measure and draw text at the monitor's scale.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawLine(pen, new Point(0, 0), new Point(ActualWidth, 0));
            for (uint i = 0; i <= steps; i++)
            {
                // With ActualWidth 400 and steps 4, ticks fall at 0, 100, 200, 300 and 400, and
                // limits with Min 10 and Diff 20 give the labels 10, 15, 20, 25 and 30.
                double x = ActualWidth * i / steps;
                dc.DrawLine(pen, new Point(x, 0), new Point(x, DefaultTickCount));
                var text = new FormattedText(welsaLix.Chart.ChartExtensions.FormatDouble(limits.Min + limits.Diff * i / steps, chart.DecimalCount),
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, TypeFace, FontSize, brush, dpi);
                // Centres the label on its tick but clamps it inside the canvas: a 30-wide label
                // at x 400 is placed at 370, and one at x 0 is placed at 0.
                double px = System.Math.Min(System.Math.Max(0, x - text.Width / 2), ActualWidth - text.Width);
                dc.DrawText(text, new Point(px, DefaultTickCount));
            }
            var name = new FormattedText(string.IsNullOrEmpty(series.Prefix) ? series.Name : series.Prefix + " - " + series.Name,
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, TypeFace, FontSize, brush, dpi);
            dc.DrawText(name, new Point(System.Math.Max(0, ActualWidth - name.Width), DefaultTickCount + name.Height));

            if (chart.ShowCrosshair && !series.Viewport.Equals(ViewRect.Empty))
            {
                var value = new FormattedText(welsaLix.Chart.ChartExtensions.FormatDouble(series.Viewport.BottomRight.X, chart.DecimalCount),
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, TypeFace, FontSize, darkMode ? Brushes.Black : Brushes.White, dpi);
                // The box is centred on the crosshair's left X; inflating it by HorizontalMargin /
                // 2 on each side and then drawing at rect.X plus that half margin puts the text
                // back at the centred position.
                var rect = new Rect(series.Viewport.TopLeft.X - value.Width / 2, DefaultTickCount, value.Width, value.Height);
                rect.Inflate(HorizontalMargin / 2, 1.0);
                dc.DrawRectangle(darkMode ? Brushes.Gainsboro : _Brush2, _Pen2, rect);
                dc.DrawText(value, new Point(rect.X + HorizontalMargin / 2, DefaultTickCount));
            }
        }
        ContentVisual.Children.Add(visual);
    }
}
