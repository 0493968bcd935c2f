// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): the value codec that reads
// characteristics (VALUE, ASCII, VAL_BLK, CURVE, MAP, CUBOID…) with their axes from a memory image and writes them back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using bravelia.ASAP2.Values;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    /// <summary>The values of one characteristic read from a memory image (physical unless read as raw).</summary>
    public interface ICharValue
    {
        A2LCHARACTERISTIC Characteristic { get; }
        CHAR_TYPE CharType { get; }
        /// <summary>VALUE: double; ASCII: string; VAL_BLK/CURVE: double[]; MAP: double[x,y]; CUBOID: double[x,y,z]…</summary>
        object Value { get; set; }
        /// <summary>Axis points per axis (X, Y, Z…); null for VALUE, ASCII and VAL_BLK.</summary>
        double[][] AxisValue { get; }
        string Unit { get; }
        string[] UnitAxis { get; }
        int DecimalCount { get; set; }
        int[] DecimalCountAxis { get; }

        string toSingleValue();
        /// <summary>Text of value (x, y, z); x = -1 and y = -1 give Z axis point z, x = -1 Y axis point y, y = -1 X axis point x.</summary>
        string toSingleValue(int x, int y, int z);
        double getFncValue(int x, int y, int z);
        void modifyValue(ModifyFunc modifyFunc, List<int[]> idxs);
        void modifyValue(double modifyValue, bool percent, ModifyFuncByValue modifyFunc, List<int[]> idxs);
        /// <summary>Steps the values at idxs by step minimal increments and writes them to data;
        /// refused (false, nothing written) when a value would leave the characteristic's limits.</summary>
        bool increment(MemoryImage data, int step, List<int[]> idxs);
        bool decrement(MemoryImage data, int step, List<int[]> idxs);
        /// <summary>Steps axis points; refused when a point would leave the axis limits or the axis order.</summary>
        bool increment(MemoryImage data, AxisValueType axis, int step, IEnumerable<int> idxs);
        bool decrement(MemoryImage data, AxisValueType axis, int step, IEnumerable<int> idxs);
    }
}

namespace bravelia.ASAP2.Values
{
    public delegate double ModifyFunc(double value);

    public delegate double ModifyFuncByValue(double value, double modifyValue, bool percent);

    public enum AxisValueType { Axis1, Axis2 }

    /// <summary>An ECU memory image made of segments (address, bytes).</summary>
    public sealed class MemoryImage
    {
        private readonly SortedList<uint, byte[]> segments = new SortedList<uint, byte[]>();

        public MemoryImage(uint address, byte[] data) { segments[address] = data; }

        /// <summary>The segment holding [address, address + length) and the offset in it.</summary>
        internal byte[] locate(uint address, int length, out int offset)
        {
            foreach (var s in segments)
                if (address >= s.Key && (ulong)address - s.Key + (ulong)length <= (ulong)s.Value.Length)
                {
                    offset = (int)(address - s.Key);
                    return s.Value;
                }
            throw new ArgumentOutOfRangeException(nameof(address), string.Format("0x{0:X8}+{1} is outside the memory image", address, length));
        }

        public byte[] Read(uint address, int length)
        {
            var buf = locate(address, length, out int off);
            var r = new byte[length];
            Buffer.BlockCopy(buf, off, r, 0, length);
            return r;
        }

        public void Write(uint address, byte[] data)
        {
            var buf = locate(address, data.Length, out int off);
            Buffer.BlockCopy(data, 0, buf, off, data.Length);
        }
    }

    /// <summary>Reads characteristic values from a memory image and writes them back.</summary>
    public static class CharacteristicValue
    {
        public static readonly ModifyFuncByValue modifyAddFunc = (v, m, pct) => pct ? v + v * m / 100 : v + m;
        public static readonly ModifyFuncByValue modifyMulFunc = (v, m, pct) => pct ? v * m / 100 : v * m;
        public static readonly ModifyFuncByValue modifySetFunc = (v, m, pct) => pct ? v * m / 100 : m;

        /// <summary>Reads the characteristic; ValueObjectFormat.Raw gives raw values, any other format physical ones.</summary>
        public static ICharValue createValue(MemoryImage data, A2LRECORD_LAYOUT_REF characteristic, ValueObjectFormat format)
        {
            var ch = characteristic as A2LCHARACTERISTIC ?? throw new NotSupportedException(characteristic?.Name);
            var v = new CharValueImpl(ch, format == ValueObjectFormat.Raw);
            v.read(data);
            return v;
        }

        /// <summary>Writes the values (and the axis points kept in memory) to the image.</summary>
        public static void setValue(MemoryImage data, ICharValue value)
        {
            ((CharValueImpl)value).write(data);
        }
    }

    internal sealed class CharValueImpl : ICharValue
    {
        /// <summary>Where the parts of a record lie, relative to its address.</summary>
        private sealed class Layout
        {
            public int[] Counts;
            public int FncOffset = -1;
            public A2LRECORD_LAYOUT_ITEM Fnc;
            public int[] AxisOffset;
            public A2LRECORD_LAYOUT_ITEM[] AxisItem;
        }

        private readonly A2LCHARACTERISTIC ch;
        private readonly bool raw;
        private readonly IList<A2LAXIS_DESCR> axes;
        private object value;
        private Layout layout;

        public CharValueImpl(A2LCHARACTERISTIC ch, bool raw)
        {
            this.ch = ch;
            this.raw = raw;
            axes = ch.CharType >= CHAR_TYPE.CURVE ? ch.getNodeList<A2LAXIS_DESCR>(false) : new List<A2LAXIS_DESCR>();
            DecimalCount = ch.DecimalCount;
            DecimalCountAxis = axes.Select(a => axisConv(a).DecimalCount).ToArray();
            UnitAxis = axes.Select(a => string.IsNullOrEmpty(a.Unit) && a.RefAxisPtsRef != null ? a.RefAxisPtsRef.Unit : a.Unit).ToArray();
        }

        public A2LCHARACTERISTIC Characteristic => ch;
        public CHAR_TYPE CharType => ch.CharType;
        public double[][] AxisValue { get; private set; }
        public string Unit => ch.Unit;
        public string[] UnitAxis { get; }
        public int DecimalCount { get; set; }
        public int[] DecimalCountAxis { get; }

        public object Value
        {
            get => value;
            set => this.value = value is Array a ? a.Clone() : value;
        }

        /// <summary>The conversion of an axis: the AXIS_PTS object's for a common axis.</summary>
        private static A2LCONVERSION_REF axisConv(A2LAXIS_DESCR a) =>
            (a.AxisType == AXIS_TYPE.COM_AXIS || a.AxisType == AXIS_TYPE.RES_AXIS) && a.RefAxisPtsRef != null ? a.RefAxisPtsRef : a;

        private double toPhys(A2LCONVERSION_REF c, double r) => raw ? r : c.RefCompuMethod.toPhysical(r);
        private double toRaw(A2LCONVERSION_REF c, double p, DATA_TYPE dt)
        {
            double r = raw ? p : c.RefCompuMethod.toRaw(p);
            return dt == DATA_TYPE.FLOAT32_IEEE || dt == DATA_TYPE.FLOAT64_IEEE || dt == DATA_TYPE.FLOAT16_IEEE ? r : Math.Round(r);
        }

        private static double readRaw(MemoryImage img, uint address, DATA_TYPE dt, BYTEORDER_TYPE bo, ulong bm = ulong.MaxValue)
        {
            var buf = img.locate(address, dt.getSizeInByte(), out int off);
            return Extensions.getSingleRawValue(buf, off, dt, bo, bm);
        }

        private static void writeRaw(MemoryImage img, uint address, double rawValue, DATA_TYPE dt, BYTEORDER_TYPE bo, ulong bm = ulong.MaxValue)
        {
            if (bm != ulong.MaxValue)
            {
                // keep the bits outside the mask
                var old = (ulong)(long)readRaw(img, address, dt, bo);
                int shift = Extensions.getShiftCount(bm);
                rawValue = (old & ~bm) | (((ulong)(long)rawValue << shift) & bm);
            }
            img.Write(address, Extensions.getSingleRawValueBuffer(rawValue, dt, bo));
        }

        /// <summary>Walks the record layout of a node at its address: reads the axis point counts kept in memory
        /// and gives the offsets of the axis points and function values.</summary>
        private static Layout walk(MemoryImage img, A2LRECORD_LAYOUT_REF node, int[] counts, int fncCount)
        {
            var rl = node.RefRecordLayout ?? throw new InvalidOperationException("No RECORD_LAYOUT for " + node.Name);
            var l = new Layout { Counts = counts, AxisOffset = new int[5], AxisItem = new A2LRECORD_LAYOUT_ITEM[5] };
            var max = (int[])counts.Clone();
            int offset = 0;
            foreach (var item in rl.Items)
            {
                int size = item.DataType.getSizeInByte();
                switch (item.Kind)
                {
                    case "NO_AXIS_PTS":
                        if (item.Axis < counts.Length)
                            counts[item.Axis] = (int)readRaw(img, node.Address + (uint)offset, item.DataType, node.ByteOrder);
                        offset += size;
                        break;
                    case "FNC_VALUES":
                        l.Fnc = item;
                        l.FncOffset = offset;
                        offset += (fncCount > 0 ? fncCount : counts.Aggregate(1, (a, b) => a * b)) * size;
                        break;
                    default:
                        if (item.Kind.StartsWith("AXIS_PTS_") && item.Axis < counts.Length)
                        {
                            l.AxisOffset[item.Axis] = offset;
                            l.AxisItem[item.Axis] = item;
                            offset += (rl.StaticLayout ? max[item.Axis] : counts[item.Axis]) * size;
                        }
                        else
                            offset += size;
                        break;
                }
            }
            return l;
        }

        /// <summary>Axis points of an AXIS_PTS object (raw), with its layout.</summary>
        private static double[] readAxisPts(MemoryImage img, A2LAXIS_PTS pts, out Layout l)
        {
            l = walk(img, pts, new[] { pts.MaxAxisPoints }, 0);
            return readArray(img, pts.Address + (uint)l.AxisOffset[0], l.AxisItem[0], l.Counts[0], pts.ByteOrder);
        }

        private static double[] readArray(MemoryImage img, uint address, A2LRECORD_LAYOUT_ITEM item, int n, BYTEORDER_TYPE bo)
        {
            int size = item.DataType.getSizeInByte();
            var r = new double[n];
            for (int i = 0; i < n; i++) r[i] = readRaw(img, address + (uint)(i * size), item.DataType, bo);
            if (item.IndexMode == "INDEX_DECR") Array.Reverse(r);
            return r;
        }

        private static void writeArray(MemoryImage img, uint address, A2LRECORD_LAYOUT_ITEM item, double[] rawValues, BYTEORDER_TYPE bo)
        {
            int size = item.DataType.getSizeInByte();
            var r = (double[])rawValues.Clone();
            if (item.IndexMode == "INDEX_DECR") Array.Reverse(r);
            for (int i = 0; i < r.Length; i++) writeRaw(img, address + (uint)(i * size), r[i], item.DataType, bo);
        }

        /// <summary>Memory index of element idx: ROW_DIR stores x fastest, COLUMN_DIR y fastest, then z, 4, 5.</summary>
        private int linearIndex(int[] idx)
        {
            var counts = layout.Counts;
            int n = counts.Length;
            var order = Enumerable.Range(0, n).ToArray();
            if (n > 1 && layout.Fnc.IndexMode == "COLUMN_DIR") { order[0] = 1; order[1] = 0; }
            int lin = 0, mult = 1;
            foreach (int a in order)
            {
                lin += idx[a] * mult;
                mult *= counts[a];
            }
            return lin;
        }

        internal void read(MemoryImage img)
        {
            var bo = ch.ByteOrder;
            if (ch.CharType == CHAR_TYPE.ASCII)
            {
                var bytes = img.Read(ch.Address, ch.getNumberOfElements());
                int end = Array.IndexOf(bytes, (byte)0);
                value = Encoding.Latin1.GetString(bytes, 0, end < 0 ? bytes.Length : end);
                return;
            }
            var rl = ch.RefRecordLayout;
            int[] counts = axes.Count > 0
                ? axes.Select((a, k) => rl != null && rl.FixNoAxisPts[k] > 0 ? rl.FixNoAxisPts[k] : a.FixAxisPoints?.Length ?? a.MaxAxisPoints).ToArray()
                : new[] { ch.getNumberOfElements() };
            // common axes: their point count is the AXIS_PTS object's
            var axisRaw = new double[axes.Count][];
            for (int k = 0; k < axes.Count; k++)
            {
                var a = axes[k];
                if ((a.AxisType == AXIS_TYPE.COM_AXIS || a.AxisType == AXIS_TYPE.RES_AXIS) && a.RefAxisPtsRef != null)
                    counts[k] = (axisRaw[k] = readAxisPts(img, a.RefAxisPtsRef, out _)).Length;
                else if (a.AxisType == AXIS_TYPE.FIX_AXIS)
                    counts[k] = (axisRaw[k] = a.FixAxisPoints ?? new double[0]).Length;
                else if (a.AxisType == AXIS_TYPE.CURVE_AXIS && a.RefCurveAxisRef is A2LCHARACTERISTIC curve)
                {
                    // the axis points are the (physical) values of the referenced curve
                    var cv = new CharValueImpl(curve, false);
                    cv.read(img);
                    axisRaw[k] = ((double[])cv.Value).Select(p => a.RefCompuMethod.toRaw(p)).ToArray();
                    counts[k] = axisRaw[k].Length;
                }
            }
            layout = walk(img, ch, counts, axes.Count > 0 ? 0 : counts[0]);
            if (layout.Fnc == null) throw new InvalidOperationException("No FNC_VALUES in the record layout of " + ch.Name);
            for (int k = 0; k < axes.Count; k++)
                if (axisRaw[k] == null && layout.AxisItem[k] != null)
                    axisRaw[k] = readArray(img, ch.Address + (uint)layout.AxisOffset[k], layout.AxisItem[k], counts[k], bo);
            AxisValue = axes.Count > 0
                ? axisRaw.Select((r, k) => (r ?? new double[0]).Select(x => toPhys(axisConv(axes[k]), x)).ToArray()).ToArray()
                : null;

            var dt = layout.Fnc.DataType;
            int size = dt.getSizeInByte();
            uint fncAddr = ch.Address + (uint)layout.FncOffset;
            if (ch.CharType == CHAR_TYPE.VALUE)
            {
                value = toPhys(ch, readRaw(img, fncAddr, dt, bo, ch.BitMask));
                return;
            }
            var arr = Array.CreateInstance(typeof(double), counts);
            forEach(counts, idx => arr.SetValue(toPhys(ch, readRaw(img, fncAddr + (uint)(linearIndex(idx) * size), dt, bo, ch.BitMask)), idx));
            value = arr;
        }

        internal void write(MemoryImage img)
        {
            var bo = ch.ByteOrder;
            if (ch.CharType == CHAR_TYPE.ASCII)
            {
                var bytes = new byte[ch.getNumberOfElements()];
                var s = Encoding.Latin1.GetBytes((string)value ?? string.Empty);
                Buffer.BlockCopy(s, 0, bytes, 0, Math.Min(s.Length, bytes.Length));
                img.Write(ch.Address, bytes);
                return;
            }
            var dt = layout.Fnc.DataType;
            int size = dt.getSizeInByte();
            uint fncAddr = ch.Address + (uint)layout.FncOffset;
            if (ch.CharType == CHAR_TYPE.VALUE)
                writeRaw(img, fncAddr, toRaw(ch, Convert.ToDouble(value, CultureInfo.InvariantCulture), dt), dt, bo, ch.BitMask);
            else
            {
                var arr = (Array)value;
                forEach(layout.Counts, idx => writeRaw(img, fncAddr + (uint)(linearIndex(idx) * size), toRaw(ch, (double)arr.GetValue(idx), dt), dt, bo, ch.BitMask));
            }
            for (int k = 0; k < axes.Count; k++)
            {
                var a = axes[k];
                if (a.AxisType == AXIS_TYPE.STD_AXIS && layout.AxisItem[k] != null)
                {
                    var item = layout.AxisItem[k];
                    writeArray(img, ch.Address + (uint)layout.AxisOffset[k], item, AxisValue[k].Select(p => toRaw(a, p, item.DataType)).ToArray(), bo);
                }
                else if ((a.AxisType == AXIS_TYPE.COM_AXIS || a.AxisType == AXIS_TYPE.RES_AXIS) && a.RefAxisPtsRef != null)
                {
                    var pts = a.RefAxisPtsRef;
                    readAxisPts(img, pts, out var pl);
                    var item = pl.AxisItem[0];
                    writeArray(img, pts.Address + (uint)pl.AxisOffset[0], item, AxisValue[k].Select(p => toRaw(pts, p, item.DataType)).ToArray(), pts.ByteOrder);
                }
            }
        }

        private static void forEach(int[] counts, Action<int[]> action)
        {
            if (counts.Any(c => c <= 0)) return;
            var idx = new int[counts.Length];
            while (true)
            {
                action(idx);
                int k = 0;
                while (k < counts.Length && ++idx[k] == counts[k]) idx[k++] = 0;
                if (k == counts.Length) return;
            }
        }

        /// <summary>The element of the value array that a cell index {x, y, z} stands for.</summary>
        private int[] element(int[] idx)
        {
            int n = ((Array)value).Rank;
            var e = new int[n];
            for (int i = 0; i < n; i++) e[i] = i < idx.Length ? idx[i] : 0;
            return e;
        }

        public double getFncValue(int x, int y, int z)
        {
            if (value is Array a) return (double)a.GetValue(element(new[] { x, y, z }));
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private string format(A2LCONVERSION_REF c, double v, int decimals)
        {
            var cm = c.RefCompuMethod;
            if (!raw && cm.ConversionType == CONVERSION_TYPE.TAB_VERB && cm.RefCompuTab != null) return cm.RefCompuTab.toText(v);
            return v.ToString("F" + Math.Max(0, decimals), CultureInfo.InvariantCulture);
        }

        public string toSingleValue()
        {
            if (value is string s) return s;
            return format(ch, getFncValue(0, 0, 0), DecimalCount);
        }

        public string toSingleValue(int x, int y, int z)
        {
            if (x < 0 && y < 0) return format(axisConv(axes[2]), AxisValue[2][z], DecimalCountAxis[2]);
            if (x < 0) return format(axisConv(axes[1]), AxisValue[1][y], DecimalCountAxis[1]);
            if (y < 0) return format(axisConv(axes[0]), AxisValue[0][x], DecimalCountAxis[0]);
            return format(ch, getFncValue(x, y, z), DecimalCount);
        }

        private void apply(Func<double, double> f, List<int[]> idxs)
        {
            if (value is Array a)
                foreach (var idx in idxs)
                {
                    var e = element(idx);
                    a.SetValue(f((double)a.GetValue(e)), e);
                }
            else
                value = f(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        public void modifyValue(ModifyFunc modifyFunc, List<int[]> idxs) => apply(v => modifyFunc(v), idxs);

        public void modifyValue(double modifyValue, bool percent, ModifyFuncByValue modifyFunc, List<int[]> idxs) =>
            apply(v => modifyFunc(v, modifyValue, percent), idxs);

        private double minIncrement(A2LCONVERSION_REF c, DATA_TYPE dt, int decimals) =>
            raw ? 1 : c.RefCompuMethod.getMinIncrement(c.LowerLimit, c.UpperLimit, decimals, dt);

        private bool step(MemoryImage data, int steps, List<int[]> idxs)
        {
            double inc = steps * minIncrement(ch, layout?.Fnc?.DataType ?? DATA_TYPE.UBYTE, DecimalCount);
            double lo = raw ? ch.RefCompuMethod.toRaw(ch.LowerLimit) : ch.LowerLimit;
            double hi = raw ? ch.RefCompuMethod.toRaw(ch.UpperLimit) : ch.UpperLimit;
            var old = value is Array a ? a.Clone() : value;
            bool inside = true;
            apply(v =>
            {
                double n = v + inc;
                if (n < lo - 1e-9 || n > hi + 1e-9) inside = false;
                return n;
            }, idxs);
            if (!inside)
            {
                value = old;
                return false;
            }
            write(data);
            return true;
        }

        public bool increment(MemoryImage data, int step, List<int[]> idxs) => this.step(data, step, idxs);
        public bool decrement(MemoryImage data, int step, List<int[]> idxs) => this.step(data, -step, idxs);

        private bool stepAxis(MemoryImage data, AxisValueType axis, int steps, IEnumerable<int> idxs)
        {
            int k = (int)axis;
            var a = axes[k];
            var c = axisConv(a);
            var item = layout.AxisItem[k] ?? (c as A2LRECORD_LAYOUT_REF)?.RefRecordLayout?.Items.FirstOrDefault(i => i.Kind == "AXIS_PTS_X");
            double inc = steps * minIncrement(c, item?.DataType ?? DATA_TYPE.FLOAT32_IEEE, DecimalCountAxis[k]);
            var pts = (double[])AxisValue[k].Clone();
            foreach (int i in idxs) pts[i] += inc;
            bool ascending = pts.Length <= 1 || AxisValue[k][0] <= AxisValue[k][pts.Length - 1];
            for (int i = 0; i < pts.Length; i++)
            {
                if (pts[i] < a.LowerLimit - 1e-9 || pts[i] > a.UpperLimit + 1e-9) return false;
                if (i > 0 && (ascending ? pts[i] <= pts[i - 1] : pts[i] >= pts[i - 1])) return false;
            }
            AxisValue[k] = pts;
            write(data);
            return true;
        }

        public bool increment(MemoryImage data, AxisValueType axis, int step, IEnumerable<int> idxs) => stepAxis(data, axis, step, idxs);
        public bool decrement(MemoryImage data, AxisValueType axis, int step, IEnumerable<int> idxs) => stepAxis(data, axis, -step, idxs);
    }
}
