using System;
using System.Collections.Generic;
using System.Linq;
using welsaLix.Chart;

using Color = welsaLix.Chart.ChartColor;

//
// Summary:
//     Series handling of the chart data: groups, colours, X ranges, visibility and axis limits.
//     Free of WPF types so that it runs without a desktop.
internal sealed partial class ChartContext
{
    private bool groupByUnit = true;

    private bool darkMode;

    //
    // Summary:
    //     Brightness below which a palette colour counts as dark.
    private const double DarkLimit = 60;

    //
    // Summary:
    //     Tells whether a colour is too dark for the dark background.
    internal static bool IsDarkColor(ref Color color)
    {
        return color.Brightness < DarkLimit;
    }

    //
    // Summary:
    //     Gets the colour of a palette index; in dark mode a dark colour takes its inverse.
    internal static Color GetColor(int colorIndex, bool darkMode)
    {
        if (colorIndex < 0)
        {
            return Color.FromRgb(128, 128, 128);
        }
        int i = colorIndex % BasePalette.Length;
        return darkMode && BasePalette[i].Item2 ? InvertedPalette[i].Item1 : BasePalette[i].Item1;
    }

    //
    // Summary:
    //     Releases all series and the axis limits.
    internal void ClearData()
    {
        this.ClearSeries();
        this.LimitsByUnit.Clear();
    }

    //
    // Summary:
    //     Releases all series.
    internal void ClearSeries()
    {
        foreach (SeriesCollection collection in this.seriesList)
        {
            collection.Dispose();
        }
        this.seriesList.Clear();
        this.groups = new List<SeriesGroup>();
        this.xAxisSerie = null;
        this.ScratchValues = null;
        this.dataLoaded = false;
    }

    //
    // Summary:
    //     Adds the series of a file behind the loaded ones.
    internal void AddSeriesToEnd(SeriesCollection series)
    {
        series.IsMaster = this.seriesList.Count == 0;
        if (series.Prefix == null)
        {
            series.Prefix = this.seriesList.Count == 0 ? string.Empty : (this.seriesList.Count + 1).ToString();
        }
        foreach (LineSeries serie in series)
        {
            serie.Context = this;
            if (serie.CountPoints > 0)
            {
                series.LengthInSecs = Math.Max(series.LengthInSecs, serie.XValues[serie.CountPoints - 1]);
            }
        }
        series.Duration = series.LengthInSecs;
        this.seriesList.Add(series);
        this.dataLoaded = true;
        this.SelectSeriesGroup(this.groupByUnit, false, this.darkMode);
    }

    //
    // Summary:
    //     Sets the series whose values form the X axis of its file (null: time axis).
    //
    // Returns:
    //     False if the series already is the X axis.
    internal bool SetXAxisSerie(LineSeries serie)
    {
        if (serie == this.xAxisSerie)
        {
            return false;
        }
        this.xAxisSerie = serie;
        this.ScratchValues = serie == null ? null : new List<double>(serie.YValues);
        foreach (SeriesCollection collection in this.seriesList)
        {
            this.RefillSeries(collection, double.NaN, double.NaN);
        }
        this.SelectSeriesGroup(this.groupByUnit, false, this.darkMode);
        return true;
    }

    //
    // Summary:
    //     Limits the samples shown of a file to the given X (time) range.
    internal void SetXRange(SeriesCollection series, double xMin, double xMax)
    {
        this.RefillSeries(series, xMin, xMax);
    }

    private void RefillSeries(SeriesCollection series, double xMin, double xMax)
    {
        foreach (LineSeries serie in series)
        {
            serie.Context = this;
            LineSeries parent = this.xAxisSerie != null && this.xAxisSerie.Collection == series ? this.xAxisSerie : null;
            serie.FillBuffer(double.IsNaN(xMin) ? serie.ViewLimits.Min : xMin, double.IsNaN(xMax) ? serie.ViewLimits.Max : xMax, serie.DrawMode, parent);
        }
    }

    //
    // Summary:
    //     Gets the X domain shown for a file: the range of the X axis series, else the time range.
    internal DataLimits GetXLimits(SeriesCollection series)
    {
        DataLimits result = new DataLimits(0, 1);
        if (this.xAxisSerie != null && this.xAxisSerie.Collection == series)
        {
            result = this.xAxisSerie.Bounds.Data;
        }
        else if (series.Count > 0)
        {
            LineSeries serie = series[0];
            result = serie.ViewLimits;
            if (serie.CountPoints > 0)
            {
                if (result.Min <= double.MinValue || double.IsNaN(result.Min))
                {
                    result.Min = serie.XValues[0];
                }
                if (result.Max >= double.MaxValue || double.IsNaN(result.Max))
                {
                    result.Max = serie.XValues[serie.CountPoints - 1];
                }
            }
        }
        if (!(result.Max > result.Min))
        {
            result = result.Min > result.Max || double.IsNaN(result.Min) ? new DataLimits(0, 1) : new DataLimits(result.Min - 0.5, result.Min + 0.5);
        }
        return result;
    }

    //
    // Summary:
    //     Rebuilds the groups of the visible series (by unit, else one per series) and gives colours to series without one.
    internal void SelectSeriesGroup(bool groupByUnit, bool resetColors, bool darkMode)
    {
        this.groupByUnit = groupByUnit;
        this.darkMode = darkMode;
        List<LineSeries> all = this.seriesList.SelectMany(c => c).ToList();
        if (resetColors)
        {
            all.ForEach(s => s.ColorIndex = -1);
        }
        HashSet<int> used = new HashSet<int>(all.Where(s => s.ColorIndex >= 0).Select(s => s.ColorIndex % BasePalette.Length));
        int next = 0;
        foreach (LineSeries serie in all)
        {
            serie.Context = this;
            if (serie.ColorIndex >= 0)
            {
                continue;
            }
            int free = Enumerable.Range(0, BasePalette.Length).Where(i => !used.Contains(i)).DefaultIfEmpty(-1).First();
            serie.ColorIndex = free >= 0 ? free : next++ % BasePalette.Length;
            used.Add(serie.ColorIndex);
        }
        List<LineSeries> visible = all.Where(s => s.Active && s != this.xAxisSerie).ToList();
        if (groupByUnit)
        {
            this.groups = visible.GroupBy(s => s.Unit).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new SeriesGroup(g.OrderBy(s => s.Name, StringComparer.Ordinal).ToList(), g.Key)).ToList();
        }
        else
        {
            this.groups = visible.Select(s => new SeriesGroup(new List<LineSeries> { s })).ToList();
        }
    }

    //
    // Summary:
    //     Gets all series grouped by unit (sorted), for the menus.
    //
    // Parameters:
    //   withoutXAxis:
    //     Leave out the X axis series.
    //
    //   filter:
    //     Optional text the display name must contain.
    internal IEnumerable<KeyValuePair<string, IEnumerable<LineSeries>>> GetMyGroups(bool withoutXAxis, object filter = null)
    {
        string text = filter as string;
        return this.seriesList.SelectMany(c => c)
            .Where(s => !(withoutXAxis && s == this.xAxisSerie))
            .Where(s => string.IsNullOrEmpty(text) || s.DisplayName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .GroupBy(s => s.Unit).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new KeyValuePair<string, IEnumerable<LineSeries>>(g.Key, g.OrderBy(s => s.SortName, StringComparer.Ordinal).ToList()))
            .ToList();
    }

    //
    // Summary:
    //     Shows or hides one series, or all series when none is given, and regroups.
    internal void SelectAllSeries(bool active, LineSeries serie)
    {
        if (serie != null)
        {
            serie.Active = active;
        }
        else
        {
            foreach (LineSeries item in this.seriesList.SelectMany(c => c))
            {
                if (item != this.xAxisSerie)
                {
                    item.Active = active;
                }
            }
        }
        this.SelectSeriesGroup(this.groupByUnit, false, this.darkMode);
    }

    //
    // Summary:
    //     Marks the series picked in the list (drawn wider).
    internal void ChangeActiveQuickAccessSeries(LineSeries serie)
    {
        foreach (LineSeries item in this.seriesList.SelectMany(c => c))
        {
            item.Selected = item == serie;
        }
    }

    //
    // Summary:
    //     Keeps one axis limits entry per unit of the visible series: a unit without one gets its computed limits
    //     (preset full scale, else the data); a manual entry stays. Entries of units not shown are hidden.
    internal void SetManuelUnits()
    {
        Dictionary<string, DataLimits> computed = new Dictionary<string, DataLimits>();
        foreach (LineSeries serie in this.seriesList.SelectMany(c => c).Where(s => s.Active && s != this.xAxisSerie))
        {
            DataLimits limits = double.IsNaN(serie.Bounds.Preset.Max) ? serie.Bounds.Data : serie.Bounds.Preset;
            if (limits.Min > limits.Max)
            {
                continue;
            }
            DataLimits unitLimits;
            if (computed.TryGetValue(serie.Unit, out unitLimits))
            {
                limits = new DataLimits(Math.Min(limits.Min, unitLimits.Min), Math.Max(limits.Max, unitLimits.Max));
            }
            computed[serie.Unit] = limits;
        }
        foreach (KeyValuePair<string, LimitsEntry> entry in this.LimitsByUnit)
        {
            entry.Value.IsVisible = entry.Value.IsFixed = computed.ContainsKey(entry.Key);
        }
        foreach (KeyValuePair<string, DataLimits> unit in computed)
        {
            if (!this.LimitsByUnit.ContainsKey(unit.Key))
            {
                DataLimits limits = unit.Value;
                this.LimitsByUnit.Add(unit.Key, new LimitsEntry(ref limits, LimitsByUnit.GetIncrement(limits.Diff)) { IsVisible = true });
            }
        }
    }

    //
    // Summary:
    //     Gets a sample of the draw buffer of a series.
    internal static unsafe SamplePoint GetSample(LineSeries serie, int index)
    {
        return *(SamplePoint*)IntPtr.Add(serie.DataBuffer, index * SamplePoint.ElementSize).ToPointer();
    }
}
