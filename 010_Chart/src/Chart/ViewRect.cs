/*
 * Holds two immutable corner points and a depth. Empty is the default instance of the struct.
 */
using Point = welsaLix.Chart.ChartPoint;

internal struct ViewRect
{
	internal static ViewRect Empty;

	internal readonly Point TopLeft;

	internal readonly Point BottomRight;

	internal readonly int Depth;

	internal ViewRect(Point topLeft, Point bottomRight, int depth)
	{
		this.TopLeft = topLeft;
		this.BottomRight = bottomRight;
		this.Depth = depth;
	}
}
