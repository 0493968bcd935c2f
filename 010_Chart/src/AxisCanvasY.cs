using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace welsaLix.Chart;

//More info here: http://msdn.microsoft.com/en-us/library/system.windows.media.drawingcontext.aspx
/// <summary>
/// Canvas to draw y-axes labels on.
/// </summary>
internal sealed class AxisCanvasY : ChartCanvasBase
{
    public AxisCanvasY() : base()
    {
    }

    /// <summary>
    /// Updates the labels
    /// </summary>
    /// <param name="chart">chart the canvas needs to be linked to</param>
    /// <param name="axeCount"></param>
    internal void DrawAxis(GLChart chart, uint axeCount, bool bAutoScale, double dAxisDivider, bool bSeperateGroups, bool bLightMode)
    {
        //clear current drawing
        ContentVisual.Children.Clear();

        //height check
        if (ActualHeight <= 0)
            return;

        //get height
        double height = chart.ComputePlotHeight(bSeperateGroups, true);
        // The gap between stacked groups, used to step from one group to the next.
        double spacing = chart.GroupSpacing;
        // Bottom edge of the current group in canvas pixels. It moves up by one group height plus
        // spacing per group.
        double maxY = chart.GLControl.ActualHeight;
        // The widest label over all groups drawn, which becomes the canvas width.
        double width = 0.0;

        //Be careful. This is a WPF drawing canvas; so no gl stuff.
        DrawingVisual dw_v = new DrawingVisual();

        using (DrawingContext dw = dw_v.RenderOpen())
        {
            //Note that the 1st plot lists at the bottom and so on.
            for (int groupIdx = 0; groupIdx < chart.ChartData.Groups.Count; ++groupIdx) //for each plot
            {
                var group = chart.ChartData.Groups[groupIdx];
                // Every group needs at least one series; the first one sets the axis colour and
                // the decimals of the tick labels.
                var firstSerie = group.Series[0];

                var brush = new SolidColorBrush(firstSerie.ColorIndex.ToColor(bLightMode));
                var pen = new Pen(brush, 2.0);
                // The axis sits on the right edge of this canvas, with ticks pointing left.
                // axeCount must be at least 1; a height of 300 with 3 steps gives 100 px per step.
                double divHeight = height / axeCount;

                //for the LHS vertical axis
                dw.DrawLine(pen, new Point(ActualWidth, maxY), new Point(ActualWidth, maxY - height));

                //draw the y labels
                double currY = maxY;
                var dataLimits = group.GetLimits(bAutoScale, dAxisDivider);
                double currVal = dataLimits.Min;
                // For example, Min -5 and Diff 20 with axeCount 4 give 5 per step, so the labels
                // read -5, 0, 5, 10 and 15.
                double valuePerStep = dataLimits.Diff / axeCount;
                FormattedText formattedText;

                // axeCount + 1 passes, so both ends of the range are labelled.
                for (int i = (int)axeCount; i >= 0; --i)
                {
                    //draw tic
                    dw.DrawLine(pen, new Point(ActualWidth - DefaultTickCount, currY), new Point(ActualWidth, currY));

                    formattedText = new FormattedText(
                     // Set the string to display in the TextBlock
                     currVal.FormatDouble(firstSerie.DecimalCount),
                     // Create a culture 
                     System.Globalization.CultureInfo.InvariantCulture,
                     // Set text direcion
                     FlowDirection.LeftToRight,
                     // Set font
                     TypeFace,
                     // Set font-size;
                     FontSize,
                     // Set Color
                     brush);

                    // The text height is added to reserve room for the rotated title at the left
                    // edge.
                    width = Math.Max(width, formattedText.Width + VerticalMargin + formattedText.Height);

                    // Labels are right-aligned, one margin to the left of the axis.
                    double px = ActualWidth - VerticalMargin - formattedText.Width;
                    var rect = new Rect(new Point(px, currY - formattedText.Height / 2), new Size(formattedText.Width, formattedText.Height));
                    dw.DrawText(formattedText, new Point(px, rect.Y));

                    currY -= divHeight;
                    currVal += valuePerStep;
                }
                //draw the main text
                formattedText = new FormattedText(
                // Set the string to display in the TextBlock
                 group.Title == String.Empty ? "Y-axis" : group.Title,
                // Create a culture 
                 System.Globalization.CultureInfo.InvariantCulture,
                // Set text direcion
                 FlowDirection.LeftToRight,
                // Set font
                 TypeFace,
                // Set font-size;
                 FontSize,
                // Set Color
                 brush);

                RotateTransform myRotateTransform = new RotateTransform(-90.0);

                dw.PushTransform(myRotateTransform);
                // Under the -90° rotation a point (x, y) maps to screen (y, -x). The title sits at
                // the left edge and is centred on the middle of the group, maxY - height / 2.
                dw.DrawText(formattedText, new Point(-maxY + height / 2 - formattedText.Width / 2, 0.0));
                dw.Pop();

                foreach (var serie in group.Series)
                {
                    // Only series whose collection has a viewport get a value marker.
                    if (!serie.Collection.Viewport.Equals(ViewRect.Empty))
                    {
                        // The marker is drawn only when the value lies inside the axis limits,
                        // both ends included.
                        if (!(serie.Viewport.BottomRight.Y < dataLimits.Min))
                        {
                            if (!(serie.Viewport.BottomRight.Y > dataLimits.Max))
                            {
                                //draw the main text
                                formattedText = new FormattedText(
                                // Set the string to display in the TextBlock
                                 serie.Viewport.BottomRight.Y.FormatDouble(serie.DecimalCount),
                                // Create a culture 
                                 System.Globalization.CultureInfo.InvariantCulture,
                                // Set text direcion
                                 FlowDirection.LeftToRight,
                                // Set font
                                 TypeFace,
                                // Set font-size;
                                 FontSize,
                                // Set Color
                                 serie.ColorIndex.ToDarkerBrush(bLightMode));

                                // Widen the canvas so that the marker fits as well.
                                width = Math.Max(width, formattedText.Width + VerticalMargin);

                                double pos = ActualWidth - VerticalMargin - formattedText.Width;
                                var rect = new Rect(new Point(pos, serie.Viewport.TopLeft.Y - formattedText.Height / 2), new Size(formattedText.Width, formattedText.Height));
                                rect.Inflate(DefaultTickCount * 2, 1.0);

                                SolidColorBrush brushRectangle = new SolidColorBrush(serie.ColorIndex.ToColor(bLightMode));
                                dw.DrawRectangle(brushRectangle, new Pen(Brushes.Black, DefaultTickCount), rect);
                                rect.Inflate(DefaultTickCount * 2, DefaultTickCount * 2);
                                dw.DrawText(formattedText, new Point(pos, rect.Y));
                            }
                        }
                    }
                }
                // Step up to the next group, which is stacked above this one.
                maxY -= height + spacing;

                // Without separate groups only the first group's axis is drawn here; the loop ends
                // after one pass.
                if (!bSeperateGroups)
                    break;               
            }
        }

        // The content is committed when the context is disposed. Width never shrinks in this
        // method.
        ContentVisual.Children.Add(dw_v);

        //update size
        if (width > Width)
            Width = width;
    }
}
