using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace welsaLix.Chart;

//More info here: http://msdn.microsoft.com/en-us/library/system.windows.media.drawingcontext.aspx
/// <summary>
/// Canvas to draw y-axes labels on.
/// </summary>
internal sealed class AxisCanvasSubY : ChartCanvasBase
{
    /// <summary>
    /// Each group after the first gets its own stacked y-axis here, placed side by side from left
    /// to right.
    /// </summary>
    public AxisCanvasSubY() : base()
    {
    }

    /// <summary>
    /// Updates the labels
    /// </summary>
    /// <param name="chart">chart the canvas needs to be linked to</param>
    /// <param name="axeCount"></param>
    internal void DrawSubAxis(GLChart chart, uint axeCount, bool bAutoScale, double dAxisDivider, bool bSeperateGroups, bool bLightMode)
    {
        //clear current drawing
        ContentVisual.Children.Clear();

        //height check
        if (ActualHeight <= 0)
            return;

        //stop if seperated groups are enabled or if we have not enough plots (i.e. override manual settings)
        if ((bSeperateGroups == true) || (chart.ChartData.Groups.Count < 2))
        {
            // Collapsing the width to zero frees the space when there is no second group to label
            // or groups are shown separately.
            Width = 0.0; return;
        }

        //get height
        double groupHeight = chart.ComputePlotHeight(false, true);
        // Tick positions run upward from the bottom of the GL control, so the canvas is expected
        // to share its height.
        double height = chart.GLControl.ActualHeight;
        // Horizontal offset of the current group's axis; each group adds its own label width to
        // it.
        double pos = 0.0;

        //Be careful. This is a WPF drawing canvas; so no gl stuff.
        DrawingVisual dw_v = new DrawingVisual();

        using (DrawingContext dw = dw_v.RenderOpen())
        {
            //Note that the 1st plot lists at the bottom and so on.
            for (int groupIdx = 1; groupIdx < chart.ChartData.Groups.Count; ++groupIdx) //for each plot
            {
                var group = chart.ChartData.Groups[groupIdx];
                // Every group needs at least one series; the first one sets the axis colour and
                // the decimals of the tick labels.
                var firstSerie = group.Series[0];

                SolidColorBrush brush = new SolidColorBrush(firstSerie.ColorIndex.ToColor(bLightMode));
                Pen pen = new Pen(brush, 2.0);
                // axeCount must be at least 1. For example, groupHeight 200 with axeCount 4 gives
                // a tick every 50 px.
                double divHeight = groupHeight / axeCount;

                //for the LHS vertical axis
                dw.DrawLine(pen, new Point(pos, height), new Point(pos, height - groupHeight));

                //draw the y labels
                double currY = height;
                var dataLimits = group.GetLimits(bAutoScale, dAxisDivider);
                double currVal = dataLimits.Min;
                // For example, Min 0 and Diff 10 with axeCount 4 give 2.5 per step, so the labels
                // read 0, 2.5, 5, 7.5 and 10.
                double valuePerStep = dataLimits.Diff / axeCount;
                double width = 0.0;
                FormattedText formattedText;

                // Runs axeCount + 1 times so that both ends of the range get a tick.
                for (int i = (int)axeCount; i >= 0; --i)
                {
                    //draw tic
                    dw.DrawLine(pen, new Point(pos, currY), new Point(pos + DefaultTickCount, currY));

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

                    // The text height is added to reserve room for the rotated group title beside
                    // the labels.
                    width = Math.Max(width, formattedText.Width + VerticalMargin + formattedText.Height);

                    // Subtracting half the text height centres the label on its tick.
                    dw.DrawText(formattedText, new Point(pos + VerticalMargin, currY - formattedText.Height / 2));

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
                // Under the -90° rotation a point (x, y) lands on screen at (y, -x). The title
                // therefore starts at x = pos + width - text height, is centred on groupHeight / 2
                // and reads upward.
                dw.DrawText(formattedText, new Point(-(groupHeight / 2 + formattedText.Width / 2), pos + width - formattedText.Height));
                // Pop the rotation so the value markers below are drawn unrotated.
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

                                // Widen the group so that the marker fits as well.
                                width = Math.Max(width, formattedText.Width + VerticalMargin);

                                Rect rect = new Rect(new Point(pos + VerticalMargin, serie.Viewport.TopLeft.Y - formattedText.Height / 2), new Size(formattedText.Width, formattedText.Height));
                                rect.Inflate(DefaultTickCount * 2, 1.0);

                                SolidColorBrush brushRectangle = new SolidColorBrush(serie.ColorIndex.ToColor(bLightMode));
                                dw.DrawRectangle(brushRectangle, new Pen(Brushes.Black, DefaultTickCount), rect);
                                rect.Inflate(DefaultTickCount * 2, DefaultTickCount * 2);
                                dw.DrawText(formattedText, new Point(pos + VerticalMargin, rect.Y));

                            }
                        }
                    }
                }
                // The next group's axis starts right of everything drawn for this one.
                pos += width;
            }
        }

        // A DrawingContext's content is committed when it is disposed, so the visual is added only
        // after the using block. Width only grows here.
        ContentVisual.Children.Add(dw_v);

        //update size
        if (pos > Width)
            Width = pos;
    }
}
