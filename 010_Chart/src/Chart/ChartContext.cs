/*
 * Holds the chart's shared state: the loaded series collections, the series groups, the X-axis
 * series and the axis limits for each unit. Its static constructor builds two colour palettes
 * once, before the type is first used. The base palette pairs each colour with the dark flag from
 * IsDarkColor, and the inverted palette is derived from it. Dispose hands cleanup to ClearData.
 */
using System;
using System.Collections.Generic;
using Xceed.Wpf.Toolkit.Primitives;
using Color = welsaLix.Chart.ChartColor;
using welsaLix.Chart;

using SgColor = System.Tuple<welsaLix.Chart.ChartColor, bool>;

//
// Summary:
//     Provides data handler for log files.
internal sealed partial class ChartContext : IDisposable
{
    //
    // Summary:
    //     Gets list of loaded series collections.
    internal IList<SeriesCollection> SeriesList => this.seriesList;

    //
    // Summary:
    //     Gets list of groups.
    internal List<SeriesGroup> Groups
    {
        get => this.groups;
        set => this.groups = value;
    }

    //
    // Summary:
    //     Gets or sets x axis series.
    internal LineSeries XAxisSerie
    {
        get => this.xAxisSerie;
        set => this.xAxisSerie = value;
    }

    //
    // Summary:
    //     Releases the resources used by the instance of this type.
    public void Dispose()
    {
        this.ClearData();
    }

    /// <summary>
    /// Keyed by unit text. LineSeries.GetLimits looks up a series' Unit here, and a match overrides
    /// that series' preset and data limits unless full scale is ignored.
    /// </summary>
    internal LimitsByUnit LimitsByUnit = new LimitsByUnit();

    private const ushort SEGMENT_TAG = 32382;
    private const ushort PAUSE_TAG = 34952;
    private const ushort DELETED_TAG = 61680;
    private const int LEVITEM_SIZE = 16;

    /// <summary>
    /// Because this field is readonly, SeriesList always returns this same instance. Its contents
    /// may change, but the list itself is never replaced.
    /// </summary>
    private readonly IList<SeriesCollection> seriesList = new List<SeriesCollection>();

    /// <summary>
    /// The Groups setter can swap this list, so a reference taken earlier may no longer be the
    /// current one.
    /// </summary>
    private List<SeriesGroup> groups = new List<SeriesGroup>();

    private LineSeries xAxisSerie;

    private bool dataLoaded;

    internal uint Generation;

    /// <summary>
    /// When this is not null, LineSeries.FindNearestIndex scans every displayed point for the
    /// smallest X distance instead of binary searching the draw buffer.
    /// </summary>
    internal List<double> ScratchValues;

    private const string RPM = "1/min";
    private const string C4C = "bLogbybFlash";

    /// <summary>
    /// The static constructor fills eleven entries in order from index 0.
    /// </summary>
    internal static readonly SgColor[] BasePalette;

    /// <summary>
    /// Same length as the base palette. The dark flag is recomputed for each inverted colour rather
    /// than copied.
    /// </summary>
    internal static readonly SgColor[] InvertedPalette;

    static ChartContext()
    {
        // One counter serves both passes: it advances while the base palette is filled and
        // restarts at 0 for the inversion loop.
        int i = 0;

        BasePalette = new SgColor[Numbers.GetInt(32)];
        Color color = Color.FromRgb((byte)Numbers.GetInt(33), (byte)Numbers.GetInt(34), (byte)Numbers.GetInt(35));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(36), (byte)Numbers.GetInt(37), (byte)Numbers.GetInt(38));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(39), (byte)Numbers.GetInt(40), (byte)Numbers.GetInt(23));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(41), (byte)Numbers.GetInt(42), (byte)Numbers.GetInt(43));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb(0, (byte)Numbers.GetInt(44), (byte)Numbers.GetInt(45));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(46), (byte)Numbers.GetInt(47), (byte)Numbers.GetInt(48));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(39), (byte)Numbers.GetInt(49), (byte)Numbers.GetInt(50));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(51), (byte)Numbers.GetInt(52), (byte)Numbers.GetInt(53));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(54), (byte)Numbers.GetInt(55), (byte)Numbers.GetInt(56));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb(0, (byte)Numbers.GetInt(34), (byte)Numbers.GetInt(57));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));
        color = Color.FromRgb((byte)Numbers.GetInt(58), (byte)Numbers.GetInt(59), (byte)Numbers.GetInt(60));
        BasePalette[i++] = new SgColor(color, IsDarkColor(ref color));

        InvertedPalette = new SgColor[BasePalette.Length];
        for (i = 0; i < InvertedPalette.Length; ++i)
        {
            // The ~ operator works on int, so the byte cast keeps the low eight bits, giving 255
            // minus the channel: a red of 30 becomes 225.
            color = Color.FromRgb((byte)~BasePalette[i].Item1.R, (byte)~BasePalette[i].Item1.G, (byte)~BasePalette[i].Item1.B);
            InvertedPalette[i] = new SgColor(color, IsDarkColor(ref color));
        }
    }
}
