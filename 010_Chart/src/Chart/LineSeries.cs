using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using static System.Runtime.InteropServices.Marshal;

namespace welsaLix.Chart
{
    //
    // Summary:
    //     Node that implements IDisposable interface for memory allocations.
    public sealed class LineSeries : IDisposable
    {
        internal IntPtr DataBuffer = IntPtr.Zero;

        internal SeriesBounds Bounds;

        internal double Scale;

        internal ViewRect Viewport;

        internal IList<double> XValues;

        internal IList<double> YValues;

        internal int FirstVisibleIndex;

        internal int LastVisibleIndex;

        internal DataLimits ViewLimits;

        internal ChartContext Context;

        private DrawMode drawMode;

        private int displayedPoints;

        private int visiblePoints;

        private int xyArrayLength;

        internal readonly SeriesCollection Collection;

        private readonly string name;

        private readonly string desc;

        private readonly string unit;

        private readonly int precisionDigits;

        private bool active;

        private bool selected;

        private object myTag;

        private int sortIndex = -1;

        //
        // Summary:
        //     Constructor that initializes a LineSeries instance
        //     with given parameter values.
        //
        // Parameters:
        //   series:
        //     Origin series.
        //
        //   name:
        //     ID of the set.
        //
        //   desc:
        //     Name of the set.
        //
        //   unit:
        //     Unit of the given values.
        //
        //   xValues:
        //     X values.
        //
        //   yValues:
        //     Y values.
        //
        //   drawMode:
        //     Drawmode of the set.
        //
        //   yMin:
        //     Min of Y axis.
        //
        //   yMax:
        //     Max of Y axis.
        //
        //   decimalCount:
        //     Decimal count of given values.
        //
        //   xMin:
        //     Min of X axis.
        //
        //   xMax:
        //     Max of X axis.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     Thrown when x and y values have different length.
        public LineSeries(SeriesCollection series, string name, string desc, string unit, IList<double> xValues, IList<double> yValues, DrawMode drawMode = DrawMode.Continuous, double yMin = double.NaN, double yMax = double.NaN, int decimalCount = 3, double xMin = double.MinValue, double xMax = double.MaxValue)
        {
            // X and Y are read pairwise by one index everywhere, e.g. GetYValuesInRange walks
            // YValues.Count and indexes XValues.
            if (xValues.Count != yValues.Count)
            {
                throw new ArgumentOutOfRangeException("x and y values  have different length");
            }
            this.Collection = series;
            // Null texts become empty so DisplayName, Compare and the SortedList lookup on Unit
            // never see null; TryGetValue with a null key throws.
            this.name = name ?? string.Empty;
            this.desc = desc ?? string.Empty;
            this.unit = unit ?? string.Empty;
            this.precisionDigits = decimalCount;
            this.XValues = xValues;
            this.YValues = yValues;
            this.Bounds.Preset.Min = yMin;
            this.Bounds.Preset.Max = yMax;
            // The default X range spans all doubles, so the buffer initially covers every sample.
            // Context is not set yet, and FillBuffer does not use it.
            this.FillBuffer(xMin, xMax, drawMode, null);
        }

        //
        // Summary:
        //     Gets pretty name of the set (include serie prefix).
        public string DisplayName
        {
            get
            {
                // With a prefix the result reads "Prefix - SortName".
                if (!string.IsNullOrEmpty(this.Collection.Prefix))
                {
                    return this.Collection.Prefix + " - " + this.SortName;
                }
                return this.SortName;
            }
        }

        //
        // Summary:
        //     Gets serie name of the set.
        public string Origin
        {
            get
            {
                return this.Collection.Name;
            }
        }

        //
        // Summary:
        //     Gets name displayed in charting.
        internal string SortName
        {
            get
            {
                string result = this.Name;
                // In desc mode an empty Desc falls back to Name.
                if (Properties.Settings.Default.NameDisplay == Properties.NameDisplay.desc)
                {
                    result = (string.IsNullOrEmpty(this.Desc) ? result : this.Desc);
                }
                return result;
            }
        }

        //
        // Summary:
        //     Gets ID of the set.
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        //
        // Summary:
        //     Gets desc of the set.
        public string Desc
        {
            get
            {
                return this.desc;
            }
        }

        //
        // Summary:
        //     Gets unit of the set.
        public string Unit
        {
            get
            {
                return this.unit;
            }
        }

        //
        // Summary:
        //     Gets decimal count of the the set.
        public int DecimalCount
        {
            get
            {
                return this.precisionDigits;
            }
        }

        //
        // Summary:
        //     Gets points count that are calculated to be displayed.
        internal int DisplayedPoints
        {
            get
            {
                return this.displayedPoints;
            }
        }

        //
        // Summary:
        //     Gets points count displayed.
        internal int VisiblePoints
        {
            get
            {
                return this.visiblePoints;
            }
        }

        //
        // Summary:
        //     Gets X values count.
        public int CountPoints
        {
            get
            {
                return this.XValues.Count;
            }
        }

        //
        // Summary:
        //     Gets or sets current index of color used by displaying chart.
        public int ColorIndex
        {
            get
            {
                return this.sortIndex;
            }
            set
            {
                this.sortIndex = value;
            }
        }

        //
        // Summary:
        //     Gets or sets a series activation status.
        public bool Active
        {
            get
            {
                return this.active;
            }
            set
            {
                this.active = value;
            }
        }

        //
        // Summary:
        //     Gets or sets a series selection status.
        public bool Selected
        {
            get
            {
                return this.selected;
            }
            set
            {
                this.selected = value;
            }
        }

        //
        // Summary:
        //     Gets the drawmode of the set.
        public DrawMode DrawMode
        {
            get
            {
                return this.drawMode;
            }
        }

        //
        // Summary:
        //     Gets or sets user tag of this serie instance.
        public object Tag
        {
            get
            {
                return this.myTag;
            }
            set
            {
                this.myTag = value;
            }
        }

        //
        // Summary:
        //     Compare function to sort LineSeries.
        //
        // Parameters:
        //   lhs:
        //     First LineSeries instance to compare.
        //
        //   rhs:
        //     Other LineSeries instance to compare.
        //
        // Returns:
        //     Comparing result.
        internal static int Compare(LineSeries lhs, LineSeries rhs)
        {
            int num = 0;
            // Units are compared only when both series have one. Otherwise the names decide, and
            // if either name is empty the series compare as equal.
            if (!string.IsNullOrEmpty(lhs.Unit) && !string.IsNullOrEmpty(rhs.Unit))
            {
                num = lhs.Unit.CompareTo(rhs.Unit);
            }
            if (num == 0)
            {
                string name = lhs.Name;
                string name2 = rhs.Name;
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(name2))
                {
                    num = name.CompareTo(name2);
                }
            }
            return num;
        }

        //
        // Summary:
        //     Get effective Y limits.
        //
        // Parameters:
        //   blockZoomYLimits:
        //     Use the data limits widened by the percentage.
        //
        //   percentage:
        //     Percentage value of the limit.
        //
        //   ignoreFullScale:
        //     Y limit ignore full scale flag.
        //
        // Returns:
        //     Effective Y limits.
        internal DataLimits GetLimits(bool blockZoomYLimits, double percentage, bool ignoreFullScale = false)
        {
            DataLimits result;
            if (blockZoomYLimits)
            {
                result = this.Bounds.Data;
                // Widening is at least the percentage in absolute units. Data 0..200 at 0.1 widens
                // by max(0.1, 20) = 20 to -20..220; flat data 5..5 becomes 4.9..5.1.
                double num = Math.Max(percentage, result.Diff * percentage);
                result.Max += num;
                result.Min -= num;
            }
            else
            {
                LimitsEntry entry;
                // A per-unit domain overrides the series' own limits unless ignoreFullScale is
                // set. Context must be assigned before this branch runs.
                if (!ignoreFullScale && this.Context.LimitsByUnit.TryGetValue(this.Unit, out entry))
                {
                    result = entry.Limits;
                }
                else
                {
                    // The preset is used only when its Max is set; Preset.Min is not checked.
                    result = (double.IsNaN(this.Bounds.Preset.Max) ? this.Bounds.Data : this.Bounds.Preset);
                }
            }
            return result;
        }

        //
        // Summary:
        //     Gets the Y values whose X value lies in the given range.
        //
        // Parameters:
        //   currentMinX:
        //     Current min of X axis.
        //
        //   currentMaxX:
        //     Current max of X axis.
        //
        // Returns:
        //     Sorted Y values.
        internal List<double> GetYValuesInRange(double currentMinX, double currentMaxX)
        {
            List<double> list = new List<double>();
            // Both bounds are inclusive, and the result is sorted ascending, not in X order.
            for (int i = 0; i < this.YValues.Count; i += 1)
            {
                double num = XValues[i];
                if (num >= currentMinX && num <= currentMaxX)
                {
                    list.Add(YValues[i]);
                }
            }
            list.Sort();
            return list;
        }

        //
        // Summary:
        //     Converts a screen point to chart values.
        internal Point ToChartPoint(double xMin, double xScale, double yOrigin, double yMin, Point point)
        {
            // This is the inverse of ToScreenPoint. Screen Y grows downward, so Y is measured back
            // from yOrigin. With xMin 10 and xScale 2, screen X 10 maps to 15.
            return new Point(point.X / xScale + xMin, (yOrigin - point.Y) / Scale + yMin);
        }

        //
        // Summary:
        //     Converts a sample to a screen point.
        internal Point ToScreenPoint(double xMin, double xScale, double yOrigin, double yMin, SamplePoint sample)
        {
            // With xMin 10 and xScale 2, sample X 15 maps to screen X 10.
            return new Point((sample.X - xMin) * xScale, yOrigin - (sample.Y - yMin) * Scale);
        }

        //
        // Summary:
        //     Fills the draw buffer for the given X range.
        //
        // Parameters:
        //   parentMinX:
        //     Min of parent X axis.
        //
        //   parentMaxX:
        //     Max of parent X axis.
        //
        //   drawMode:
        //     Drawmode of the set.
        //
        //   parent:
        //     Parent of the set.
        internal unsafe void FillBuffer(double parentMinX, double parentMaxX, DrawMode drawMode, LineSeries parent = null)
        {
            int num, num2;
            double[] array;
            // Without a parent, buffer X comes from this series' own X. With a parent, buffer X is
            // the parent's Y at each parent X that this series also has, giving a Y-against-Y
            // plot.
            if (parent == null)
            {
                array = this.XValues as double[] ?? this.XValues.ToArray();
                this.FindRange(parentMinX, parentMaxX, out num, out num2);
            }
            else
            {
                array = parent.YValues as double[] ?? parent.YValues.ToArray();
                parent.FindRange(parentMinX, parentMaxX, out num, out num2);
            }
            // This is an upper bound on points. Step mode can add one corner per change, so n
            // samples need at most 2n-1 slots: 5 samples need 9.
            int num3 = num2 - num + 1;
            if (drawMode == DrawMode.Step && num3 > 0)
            {
                num3 += (num3 - 1);
            }
            // The buffer is reused when the size is unchanged and reallocated otherwise;
            // AllocHGlobal memory is not zeroed, so only the first displayedPoints entries are
            // valid.
            if (this.xyArrayLength != num3 && this.DataBuffer != IntPtr.Zero)
            {
                FreeHGlobal(this.DataBuffer);
                this.DataBuffer = IntPtr.Zero;
            }
            if (this.DataBuffer == IntPtr.Zero)
            {
                this.DataBuffer = AllocHGlobal(SamplePoint.ElementSize * num3);
            }
            this.drawMode = drawMode;
            this.xyArrayLength = num3;
            this.FirstVisibleIndex = num;
            this.LastVisibleIndex = num2;
            // Data bounds are rebuilt from the visited samples only, not the whole series.
            this.Bounds.Data.Min = Numbers.GetDouble(13);
            this.Bounds.Data.Max = Numbers.GetDouble(14);
            this.ViewLimits.Min = parentMinX;
            this.ViewLimits.Max = parentMaxX;
            double[] array2 = this.XValues as double[] ?? this.XValues.ToArray();
            int num4 = 0;
            int num5;
            // num6 carries the previous Y; only a change in Y updates the bounds and, in step
            // mode, emits a corner point.
            double num6 = Numbers.GetDouble(15);
            this.visiblePoints = 0;
            this.displayedPoints = 0;
            double* ptr = (double*)this.DataBuffer.ToPointer();
            int i = num;
            while (i <= num2)
            {
                int num8;
                if (parent == null)
                {
                    num8 = i;
                }
                else
                {
                    // The search starts just past the last match, so matched X values must appear
                    // in the same order as in the parent. The lambda reads the current i, since
                    // FindIndex runs synchronously.
                    num8 = Array.FindIndex<double>(array2, num4, (double x) => x == parent.XValues[i]);
                }
                num5 = num8;
                if (num5 == -1)
                {
                    // Stops at the first parent X this series lacks; later samples are not
                    // written.
                    break;
                }
                num4 = num5 + 1;
                double num9 = this.YValues[num5];
                if (num6 != num9)
                {
                    this.Bounds.Data.Min = Math.Min(this.Bounds.Data.Min, num9);
                    this.Bounds.Data.Max = Math.Max(this.Bounds.Data.Max, num9);
                    // A corner is emitted at the new X with the old Y, so (1,5),(2,7) is drawn as
                    // (1,5),(2,5),(2,7).
                    if (i > this.FirstVisibleIndex)
                    {
                        if (drawMode == DrawMode.Step)
                        {
                            *ptr++ = array[i];
                            *ptr++ = num6;
                            this.displayedPoints += 1;
                        }
                    }
                }
                *ptr++ = array[i];
                *ptr++ = num9;
                // displayedPoints counts buffer entries, including corners; visiblePoints counts
                // samples only.
                this.displayedPoints += 1;
                this.visiblePoints += 1;
                num6 = num9;
                i = i + 1;
            }
        }

        //
        // Summary:
        //     Find interval between given values.
        //
        // Parameters:
        //   min:
        //     Interval min.
        //
        //   max:
        //     Interval max.
        //
        //   minIndex:
        //     Output Min index.
        //
        //   maxIndex:
        //     Output Max index.
        internal void FindRange(double min, double max, out int minIndex, out int maxIndex)
        {
            double[] array = this.XValues as double[] ?? this.XValues.ToArray();
            // This assumes XValues ascending. With X = 0,1,2,3,4, min 1.5 and max 2.5, the hits
            // are 2 and 3, widened to 1..4. The extra point on each side lets segments crossing
            // the view edges be drawn.
            minIndex = Array.FindIndex<double>(array, (double x) => x >= min);
            // When no X reaches min, the range starts at 0.
            if (minIndex < 0)
            {
                minIndex = 0;
            }
            maxIndex = Array.FindIndex<double>(array, minIndex, (double x) => x >= max);
            // When no X reaches max, the range runs to the last sample; an empty series gives
            // maxIndex -1.
            if (maxIndex < 0)
            {
                maxIndex = array.Length - 1;
            }
            if (minIndex > 0)
            {
                minIndex = minIndex - 1;
            }
            if (maxIndex < array.Length - 1)
            {
                maxIndex = maxIndex + 1;
            }
        }

        //
        // Summary:
        //     Binary search for raw values to find given X value.
        //
        // Parameters:
        //   X:
        //     X value to search.
        //
        // Returns:
        //     Index value.
        internal unsafe int FindNearestIndex(double X)
        {
            int num;
            int i;
            // The returned index is into the draw buffer, not XValues; in step mode they differ.
            // Ties keep the earlier point.
            if (this.Context.ScratchValues != null)
            {
                int index = 0;
                double num2 = Numbers.GetDouble(13);
                for (int i2 = 0; i2 < this.DisplayedPoints; i2 += 1)
                {
                    SamplePoint* ptr = (SamplePoint*)IntPtr.Add(this.DataBuffer, i2 * SamplePoint.ElementSize).ToPointer();
                    double num3 = Math.Abs(ptr->X - X);
                    if (!(num3 >= num2))
                    {
                        num2 = num3;
                        index = i2;
                    }
                }
                return index;
            }
            // This finds the last buffer point with X <= the query and needs buffer X ascending.
            // For buffer X 0,1,2 and a query of 1.5 it returns 1; a query before the first point
            // returns 0.
            num = this.DisplayedPoints;
            i = 0;
            while (i < num)
            {
                int mid = i + (num - i) / 2;
                SamplePoint* ptr2 = (SamplePoint*)IntPtr.Add(this.DataBuffer, mid * SamplePoint.ElementSize).ToPointer();
                if (ptr2->X <= X)
                {
                    i = mid + 1;
                }
                else
                {
                    num = mid;
                }
            }
            if (i > 0)
            {
                return i - 1;
            }
            return 0;
        }

        //
        // Summary:
        //     Converts the value of this object to its equivalent string representation.
        //
        // Returns:
        //     The string representation of the value of this object.
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(this.Unit))
            {
                return this.DisplayName  + " (" + this.Unit + ")";
            }
            return this.DisplayName;
        }

       //
        // Summary:
        //     Performs application-defined tasks associated with freeing, releasing, or resetting
        //     unmanaged resources.        
        void IDisposable.Dispose()
        {
            // Zeroing the pointer makes a repeated Dispose a no-op.
            if (this.DataBuffer != IntPtr.Zero)
            {
                FreeHGlobal(this.DataBuffer);
                this.DataBuffer = IntPtr.Zero;
            }
        }
    }
}
