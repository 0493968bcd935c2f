/*
 * Pairs an X and a Y double in a fixed 16-byte sequential layout, which LineSeries' unmanaged draw
 * buffer uses.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 8, Size = 16)]
internal struct SamplePoint
{
	internal static int ElementSize = Marshal.SizeOf(typeof(SamplePoint));

	internal double X;

	internal double Y;

	internal SamplePoint(double x, double y)
	{
		this.X = x;
		this.Y = y;
	}
}
