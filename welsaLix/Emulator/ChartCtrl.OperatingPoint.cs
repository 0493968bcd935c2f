// The 3-D view's live operating point (part 011): the axis cell nearest to the measured point is marked.
using System;

namespace welsaLix.Emulator
{
    public sealed partial class ChartCtrl
    {
        /// <summary>No measured value on this axis (DocumentMultiValues.OperatingPoint's empty mark).</summary>
        private const double NoOperatingPoint = 2147483647.0;

        private static int NearestIndex(double[] axis, double value)
        {
            int best = 0;
            for (int i = 1; i < axis.Length; i++)
                if (Math.Abs(axis[i] - value) < Math.Abs(axis[best] - value))
                    best = i;
            return best;
        }

        /// <summary>Marks the cell nearest to the operating point (X, Y) as selected and redraws.</summary>
        internal void UpdateOperatingPoint(double[] point, string[] pointText)
        {
            if (point == null || point.Length == 0 || _xAchse == null || _yAchse == null || _xAchse.Length == 0 || _yAchse.Length == 0)
                return;
            if (point[0] == NoOperatingPoint || (point.Length > 1 && point[1] == NoOperatingPoint))
                return;
            var selected = new bool[_xAchse.Length, _yAchse.Length];
            int x = NearestIndex(_xAchse, point[0]);
            if (point.Length > 1)
                selected[x, NearestIndex(_yAchse, point[1])] = true;
            else
                for (int y = 0; y < _yAchse.Length; y++)
                    selected[x, y] = true;
            _zSelected = selected;
            Render();
        }
    }
}
