using System;
using System.Linq;
using SharpGL;
using SharpGL.Enumerations;
using welsaLix.Chart;

using Color = welsaLix.Chart.ChartColor;

//
// Summary:
//     Drawing of the chart data through OpenGL and the crosshair read-out.
internal sealed partial class ChartContext
{
    //
    // Summary:
    //     Draws the groups of series (stacked bands or overlaid), grid, limits, markers and crosshair.
    internal void DrawXY(OpenGL gl, double width, double height, GLChart chart)
    {
        bool dark = chart.DarkMode;
        System.Windows.Media.Color back = dark ? chart.DarkModeBackColor : System.Windows.Media.Colors.White;
        gl.ClearColor(back.R / 255f, back.G / 255f, back.B / 255f, 1f);
        gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT);
        if (!this.dataLoaded || this.groups.Count == 0 || width <= 0 || height <= 0)
        {
            return;
        }
        bool stacked = chart.Stacked;
        double plotHeight = chart.ComputePlotHeight(stacked, true);
        double spacing = chart.GroupSpacing;
        int bands = stacked ? this.groups.Count : 1;
        byte grid = (byte)(dark ? 70 : 220);

        if (chart.ShowGrid)
        {
            gl.LineWidth(1f);
            gl.Color(grid, grid, grid);
            gl.Begin(BeginMode.Lines);
            uint xSteps = this.seriesList.Count > 0 ? Math.Max(1u, this.seriesList[0].Version) : 1u;
            for (uint i = 0; i <= xSteps; i++)
            {
                double x = width * i / xSteps;
                gl.Vertex(x, 0);
                gl.Vertex(x, height);
            }
            uint ySteps = Math.Max(1u, this.Generation);
            for (int band = 0; band < bands; band++)
            {
                double yOrigin = height - band * (plotHeight + spacing);
                for (uint i = 0; i <= ySteps; i++)
                {
                    double y = height - (yOrigin - plotHeight * i / ySteps);
                    gl.Vertex(0, y);
                    gl.Vertex(width, y);
                }
            }
            gl.End();
        }

        for (int g = 0; g < this.groups.Count; g++)
        {
            double yOrigin = height - (stacked ? g : 0) * (plotHeight + spacing);
            DataLimits limits = this.groups[g].GetLimits(chart.AutoScale, chart.ViewExtension);
            foreach (LineSeries serie in this.groups[g].Series)
            {
                serie.Scale = plotHeight / limits.Diff;
                DataLimits xLimits = this.GetXLimits(serie.Collection);
                double xScale = width / xLimits.Diff;
                Color color = GetColor(serie.ColorIndex, dark);
                gl.Color(color.R, color.G, color.B);
                gl.LineWidth(serie.Selected ? chart.LineWidthSeriesSelected : chart.LineWidthSeries);
                gl.Begin(BeginMode.LineStrip);
                for (int i = 0; i < serie.DisplayedPoints; i++)
                {
                    System.Windows.Point p = serie.ToScreenPoint(xLimits.Min, xScale, yOrigin, limits.Min, GetSample(serie, i));
                    gl.Vertex(p.X, height - p.Y);
                }
                gl.End();

                double size = chart.MarkerSize * 3;
                if (chart.MarkerStyle != MarkerStyle.None && serie.VisiblePoints * size * 3 < width)
                {
                    for (int i = 0; i < serie.DisplayedPoints; i++)
                    {
                        System.Windows.Point p = serie.ToScreenPoint(xLimits.Min, xScale, yOrigin, limits.Min, GetSample(serie, i));
                        DrawMarker(gl, chart.MarkerStyle, p.X, height - p.Y, size);
                    }
                }

                if (chart.ShowLimits && !double.IsNaN(serie.Bounds.Preset.Max))
                {
                    gl.LineWidth(1f);
                    gl.Begin(BeginMode.Lines);
                    foreach (double value in new[] { serie.Bounds.Preset.Min, serie.Bounds.Preset.Max })
                    {
                        double y = height - (yOrigin - (value - limits.Min) * serie.Scale);
                        gl.Vertex(0, y);
                        gl.Vertex(width, y);
                    }
                    gl.End();
                }
            }
        }

        if (chart.ShowCrosshair && this.seriesList.Count > 0 && !this.seriesList[0].Viewport.Equals(ViewRect.Empty))
        {
            byte c = (byte)(dark ? 230 : 40);
            gl.Color(c, c, c);
            gl.LineWidth(1f);
            gl.Begin(BeginMode.Lines);
            double x = this.seriesList[0].Viewport.TopLeft.X;
            gl.Vertex(x, 0);
            gl.Vertex(x, height);
            gl.End();
            foreach (LineSeries serie in this.groups.SelectMany(gr => gr.Series).Where(s => !s.Viewport.Equals(ViewRect.Empty)))
            {
                DrawMarker(gl, MarkerStyle.Rectangle, serie.Viewport.TopLeft.X, height - serie.Viewport.TopLeft.Y, 4);
            }
        }
    }

    private static void DrawMarker(OpenGL gl, MarkerStyle style, double x, double y, double size)
    {
        switch (style)
        {
            case MarkerStyle.Triangle:
                gl.Begin(BeginMode.Triangles);
                gl.Vertex(x - size, y - size);
                gl.Vertex(x + size, y - size);
                gl.Vertex(x, y + size);
                gl.End();
                break;
            case MarkerStyle.Rectangle:
                gl.Begin(BeginMode.Quads);
                gl.Vertex(x - size, y - size);
                gl.Vertex(x + size, y - size);
                gl.Vertex(x + size, y + size);
                gl.Vertex(x - size, y + size);
                gl.End();
                break;
            case MarkerStyle.FilledCircle:
                gl.Begin(BeginMode.Polygon);
                for (int i = 0; i < 12; i++)
                {
                    gl.Vertex(x + size * Math.Cos(i * Math.PI / 6), y + size * Math.Sin(i * Math.PI / 6));
                }
                gl.End();
                break;
        }
    }

    //
    // Summary:
    //     Places the crosshair at a point of the plot (WPF coordinates) and reads the nearest sample of each visible series.
    //
    // Returns:
    //     True if the crosshair moved.
    internal bool SetCrosshairPos(System.Windows.Point point, double plotHeight, GLChart chart)
    {
        if (plotHeight <= 0)
        {
            return false;
        }
        bool stacked = chart.Stacked;
        return this.SetCrosshairPos(point, chart.GLControl.ActualWidth, chart.GLControl.ActualHeight, chart.ComputePlotHeight(stacked, true),
            stacked ? chart.GroupSpacing : double.NaN, chart.AutoScale, chart.ViewExtension);
    }

    //
    // Summary:
    //     Places the crosshair in a plot of the given size; spacing is the gap between stacked bands (NaN: not stacked).
    internal bool SetCrosshairPos(ChartPoint point, double width, double height, double bandHeight, double spacing, bool autoScale, double viewExtension)
    {
        if (!this.dataLoaded || width <= 0)
        {
            return false;
        }
        bool moved = false;
        foreach (SeriesCollection collection in this.seriesList)
        {
            DataLimits xLimits = this.GetXLimits(collection);
            ViewRect viewport = new ViewRect(point, new ChartPoint(point.X * xLimits.Diff / width + xLimits.Min, 0), 0);
            moved |= !collection.Viewport.Equals(viewport);
            collection.Viewport = viewport;
        }
        for (int g = 0; g < this.groups.Count; g++)
        {
            double yOrigin = height - (double.IsNaN(spacing) ? 0 : g * (bandHeight + spacing));
            DataLimits limits = this.groups[g].GetLimits(autoScale, viewExtension);
            foreach (LineSeries serie in this.groups[g].Series)
            {
                if (serie.DisplayedPoints == 0)
                {
                    serie.Viewport = ViewRect.Empty;
                    continue;
                }
                DataLimits xLimits = this.GetXLimits(serie.Collection);
                int index = serie.FindNearestIndex(serie.Collection.Viewport.BottomRight.X);
                SamplePoint sample = GetSample(serie, index);
                serie.Scale = bandHeight / limits.Diff;
                ChartPoint screen = new ChartPoint((sample.X - xLimits.Min) * width / xLimits.Diff, yOrigin - (sample.Y - limits.Min) * serie.Scale);
                serie.Viewport = new ViewRect(screen, new ChartPoint(sample.X, sample.Y), index);
            }
        }
        return moved;
    }
}
