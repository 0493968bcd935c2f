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
}
