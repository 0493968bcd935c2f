using System;
using System.Collections.Generic;
using System.Linq;
using welsaLix.Chart;

internal sealed class SeriesGroup
{
	private string whatever;

	private readonly IList<LineSeries> values;

	internal SeriesGroup(IList<LineSeries> values, string whatever = null)
	{
        this.whatever = whatever;
		this.values = values;
	}

	internal string Title
	{
		get
		{
			// An explicit title wins; otherwise the first series names the group, and an empty
			// group has an empty title.
			string result = this.whatever;
			if (result == null)
			{
				if (this.Series.Count <= 0)
				{
					return string.Empty;
				}
				result = this.Series[0].DisplayName;
			}
			return result;
		}
	}

	internal IList<LineSeries> Series
	{
		get => values;
    }

	/// <summary>
	/// Gets the Y limits common to the series of the group.
	/// </summary>
	/// <param name="autoScale">Scale to the data in view.</param>
	/// <param name="divider">View extension: the range is widened by its reciprocal.</param>
	/// <returns>The group limits.</returns>
	internal DataLimits GetLimits(bool autoScale, double divider)
	{
		// Starts inverted so the first usable series sets both ends.
		var result = new DataLimits(double.MaxValue, double.MinValue);
		// A divider of 10 widens by 0.1; a divider of zero or less gives no percentage.
		double percentage = divider > 0 ? 1.0 / divider : 0.0;
		foreach (var serie in this.Series)
		{
			var limits = serie.GetLimits(autoScale, percentage);
			// Inverted limits mark a series without usable data, which is skipped.
			if (limits.Min > limits.Max)
				continue;
			result.Min = Math.Min(result.Min, limits.Min);
			result.Max = Math.Max(result.Max, limits.Max);
		}
		// With no usable series the group falls back to 0..1.
		if (result.Min > result.Max)
			return new DataLimits(0, 1);
		// A flat range such as 3..3 becomes 2.5..3.5, so the axis never has zero width.
		if (result.Diff <= 0)
		{
			result.Min -= 0.5;
			result.Max += 0.5;
		}
		return result;
	}
}
