using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

//More info here: http://msdn.microsoft.com/en-us/library/system.windows.media.drawingcontext.aspx
/// <summary>
/// Base class. Has visual collection and extra's
/// </summary>
internal abstract class ChartCanvasBase : FrameworkElement
{

    protected internal static readonly Point
               OriginPoint;
    protected internal Typeface TypeFace
    {
        get
        {
            // The font is read from the parent once and cached, so later font changes on the
            // parent are not picked up.
            if (null == CachedTypeface)
            {
                var control = Parent.Cast<Control>();
                CachedTypeface = new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch);
                // Callers pass TypeFace before FontSize, so the first TypeFace read sets FontSize
                // before it is evaluated.
                FontSize = control.FontSize;
            }
            return CachedTypeface;
        }
    }
    protected internal const int
        DefaultTickCount = 4;
    internal protected double
        FontSize = SystemFonts.MessageFontSize;
    protected internal const double
        HorizontalMargin = 8,
        VerticalMargin = 8;
    protected internal Typeface CachedTypeface;
    List<Visual>
        _visualCollection = new List<Visual>();
    protected internal DrawingVisual
        ContentVisual = new DrawingVisual();

    /// <summary>
    /// Constructor
    /// </summary>
    public ChartCanvasBase()
    {
        VisualBitmapScalingMode = BitmapScalingMode.Linear;
        VisualEdgeMode = EdgeMode.Unspecified;
        VisualTextHintingMode = TextHintingMode.Fixed;
        VisualTextRenderingMode = TextRenderingMode.ClearType;

        _visualCollection.ForEach(_ => RemoveVisualChild(_));
        _visualCollection.Clear();

        //Creating the Drawingvisual and adding it to visual collection.

        new DrawingVisual();
        ContentVisual = new DrawingVisual();

        // WPF renders ContentVisual only because it is registered through AddVisualChild and
        // reported by the two overrides below.
        _visualCollection.Add(ContentVisual);
        _visualCollection.ForEach(_ => AddVisualChild(_));
    }

    // Sets the number of child elements
    protected sealed override int VisualChildrenCount => _visualCollection.Count;

    //Getter for child elements
    protected sealed override Visual GetVisualChild(int index) => _visualCollection[index];


    /// <summary>
    /// Computes how many scale steps fit into a length
    /// </summary>
    /// <param name="length">Axis length in pixels</param>
    /// <param name="minPx">Minimum distance between two steps in pixels</param>
    /// <param name="max">Maximum count of steps</param>
    /// <returns>Count of steps, at least one</returns>
    internal static uint GetCountScaleSteps(double length, int minPx, uint max)
    {
        // NaN or a length no longer than minPx yields a single step.
        if (double.IsNaN(length) || length <= minPx)
            return 1;
        // The result is clamped to the range 1..max, and is always at least 1. For example, length
        // 250 with minPx 60 and max 10 gives floor(4.17) = 4.
        return (uint)System.Math.Max(1, System.Math.Min(max, System.Math.Floor(length / minPx)));
    }
}
