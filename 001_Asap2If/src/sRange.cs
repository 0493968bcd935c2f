/*
 * Plain Min/Max pair; ToString prints both with two decimals, e.g. "Range: 0.50..10.00".
 */
using System.Globalization;

namespace bravelia.Helpers
{
	public struct sRange
	{
		public double Min;
		public double Max;

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "Range: {0:f2}..{1:f2}", Min, Max);
		}
	}
}
