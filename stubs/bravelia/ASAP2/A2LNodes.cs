// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): the A2L node tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    /// <summary>Description text of a node, optionally with its annotations.</summary>
    public interface IA2LDescription
    {
        string getDescriptionAndAnnotation(bool withAnno);
    }

    /// <summary>Base of every node of the A2L tree.</summary>
    public class A2LNODE
    {
        internal readonly List<A2LNODE> Childs = new List<A2LNODE>();

        public A2LNODE Parent { get; internal set; }
        public A2LType Type { get; internal set; }
        /// <summary>Free slot for the application.</summary>
        public object Tag { get; set; }
        public virtual string Name { get; internal set; }

        internal void addChild(A2LNODE child)
        {
            child.Parent = this;
            Childs.Add(child);
        }

        public IEnumerable<T> enumChildNodes<T>() where T : A2LNODE
        {
            return Childs.OfType<T>();
        }

        /// <summary>First node of type T below this node (direct children, or the whole subtree if recursive).</summary>
        public T getNode<T>(bool recursive) where T : A2LNODE
        {
            return getNodeList<T>(recursive).FirstOrDefault();
        }

        public IList<T> getNodeList<T>(bool recursive = false) where T : A2LNODE
        {
            var list = new List<T>();
            foreach (var child in Childs)
            {
                if (child is T t) list.Add(t);
                if (recursive) list.AddRange(child.getNodeList<T>(true));
            }
            return list;
        }

        public T getParent<T>() where T : A2LNODE
        {
            for (var p = Parent; p != null; p = p.Parent)
                if (p is T t) return t;
            return null;
        }

        /// <summary>The characteristics whose axes use this node (an AXIS_PTS or a curve used as axis).</summary>
        public IEnumerable<A2LNODE> getRefNodes()
        {
            var project = this as A2LPROJECT ?? getParent<A2LPROJECT>();
            if (project == null) yield break;
            foreach (var ch in project.CharDict.Values.OfType<A2LCHARACTERISTIC>())
                foreach (var ax in ch.getNodeList<A2LAXIS_DESCR>(false))
                    if (ax.RefAxisPtsRef == this || ax.RefCurveAxisRef == this)
                    {
                        yield return ch;
                        break;
                    }
        }

        public override string ToString() => Name ?? Type.ToString();
    }

    public class A2LNAMEDNODE : A2LNODE
    {
    }

    /// <summary>Named node with a description and annotations (FUNCTION, GROUP, MEASUREMENT, CHARACTERISTIC…).</summary>
    public class A2LREFBASE : A2LNAMEDNODE, IA2LDescription
    {
        public string Description { get; internal set; }
        internal readonly List<string> Annotations = new List<string>();

        public string getDescriptionAndAnnotation(bool withAnno = true, int maxLines = int.MaxValue)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(Description)) lines.Add(Description);
            if (withAnno)
                foreach (var a in Annotations)
                    lines.AddRange(a.Replace("\r", "").Split('\n'));
            return string.Join(Environment.NewLine, lines.Take(Math.Max(0, maxLines)));
        }

        string IA2LDescription.getDescriptionAndAnnotation(bool withAnno) => getDescriptionAndAnnotation(withAnno);
    }

    /// <summary>A name list inside a FUNCTION or GROUP (DEF_CHARACTERISTIC, IN_MEASUREMENT, SUB_FUNCTION…).</summary>
    public class A2LREFERENCE : A2LNODE
    {
        internal readonly List<string> Names = new List<string>();

        /// <summary>The nodes the names stand for (measurements, characteristics, functions or groups).</summary>
        public IEnumerable<A2LNAMEDNODE> ReferencedNodes
        {
            get
            {
                var module = getParent<A2LMODULE>();
                var project = getParent<A2LPROJECT>();
                if (module == null || project == null) yield break;
                foreach (var name in Names)
                {
                    A2LNAMEDNODE n;
                    switch (Type)
                    {
                        case A2LType.A2L_TYPE_DEF_CHARACTERISTIC:
                        case A2LType.A2L_TYPE_REF_CHARACTERISTIC:
                            n = project.findChar(name);
                            break;
                        case A2LType.A2L_TYPE_SUB_FUNCTION:
                        case A2LType.A2L_TYPE_SUB_GROUP:
                            n = module.Functions.TryGetValue(name, out var f) ? f : null;
                            break;
                        default:
                            n = project.findMeasurement(name);
                            break;
                    }
                    if (n != null) yield return n;
                }
            }
        }
    }

    /// <summary>A node with an ECU address (ECU_ADDRESS or the address parameter).</summary>
    public class A2LADDRESS : A2LREFBASE
    {
        /// <summary>ECU address; uint.MaxValue when the node has none.</summary>
        public uint Address { get; internal set; } = uint.MaxValue;
    }

    /// <summary>A node whose values are converted by a COMPU_METHOD and bounded by limits.</summary>
    public class A2LCONVERSION_REF : A2LADDRESS
    {
        internal string Conversion;
        internal string PhysUnit;
        internal string FormatStr;
        internal BYTEORDER_TYPE ByteOrderSet;

        public double LowerLimit { get; internal set; }
        public double UpperLimit { get; internal set; }

        public A2LCOMPU_METHOD RefCompuMethod
        {
            get
            {
                var module = getParent<A2LMODULE>();
                if (Conversion != null && module != null && module.CompuMethods.TryGetValue(Conversion, out var cm))
                    return cm;
                return A2LCOMPU_METHOD.Identical;
            }
        }

        /// <summary>FORMAT of the node, else of its conversion.</summary>
        public string Format => FormatStr ?? RefCompuMethod.Format;
        public int DecimalCount => getDecimalCount(Format);
        /// <summary>PHYS_UNIT of the node, else the unit of its conversion.</summary>
        public string Unit => PhysUnit ?? RefCompuMethod.Unit;

        public BYTEORDER_TYPE ByteOrder
        {
            get
            {
                if (ByteOrderSet != BYTEORDER_TYPE.NotSet) return ByteOrderSet;
                if (Parent is A2LCONVERSION_REF owner) return owner.ByteOrder;   // an axis: its characteristic's
                var module = getParent<A2LMODULE>();
                return module != null && module.ByteOrder != BYTEORDER_TYPE.NotSet ? module.ByteOrder : BYTEORDER_TYPE.MSB_LAST;
            }
        }

        /// <summary>Decimal places of an A2L format string ("%8.3" gives 3).</summary>
        public static int getDecimalCount(string format)
        {
            if (string.IsNullOrEmpty(format)) return 0;
            int dot = format.IndexOf('.');
            if (dot < 0) return 0;
            int n = 0, i = dot + 1;
            while (i < format.Length && char.IsDigit(format[i])) n = n * 10 + (format[i++] - '0');
            return n;
        }

        /// <summary>Text of a physical value in the given format: decimal with the decimal count,
        /// the verb of a verbal table, or the raw value (decimal, hex or binary).</summary>
        public static string toStringValue(double value, ValueObjectFormat format, DATA_TYPE dataType, A2LCOMPU_METHOD compuMethod, int decimalCount)
        {
            compuMethod = compuMethod ?? A2LCOMPU_METHOD.Identical;
            switch (format)
            {
                case ValueObjectFormat.Raw:
                    return Extensions.toDecimalString(Math.Round(compuMethod.toRaw(value)), dataType);
                case ValueObjectFormat.RawHex:
                    return Extensions.toHexString(Math.Round(compuMethod.toRaw(value)), dataType, false);
                case ValueObjectFormat.RawBin:
                    return Extensions.toBinaryString(Math.Round(compuMethod.toRaw(value)), dataType, false);
                default:
                    if (compuMethod.ConversionType == CONVERSION_TYPE.TAB_VERB && compuMethod.RefCompuTab != null)
                        return compuMethod.RefCompuTab.toText(value);
                    return value.ToString("F" + Math.Max(0, decimalCount), CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>A node whose memory is described by a RECORD_LAYOUT (CHARACTERISTIC, AXIS_PTS).</summary>
    public class A2LRECORD_LAYOUT_REF : A2LCONVERSION_REF
    {
        internal string Deposit;
        internal ulong BitMaskSet = ulong.MaxValue;

        public bool ReadOnly { get; internal set; }
        public double LowerLimitEx { get; internal set; }
        public double UpperLimitEx { get; internal set; }

        public A2LRECORD_LAYOUT RefRecordLayout
        {
            get
            {
                var module = getParent<A2LMODULE>();
                return Deposit != null && module != null && module.RecordLayouts.TryGetValue(Deposit, out var rl) ? rl : null;
            }
        }

        /// <summary>The MEMORY_SEGMENT holding the node's address, null if none does.</summary>
        public A2LMEMORY_SEGMENT getMemorySegment()
        {
            var module = getParent<A2LMODULE>();
            return module?.getNodeList<A2LMEMORY_SEGMENT>(true).FirstOrDefault(s => Address >= s.Address && Address - s.Address < s.Size);
        }

        public bool isReadOnly() => ReadOnly || getMemorySegment()?.IsReadOnly == true;
    }

    public sealed class A2LCHARACTERISTIC : A2LRECORD_LAYOUT_REF
    {
        internal int Number;
        internal int[] MatrixDimSet;

        public CHAR_TYPE CharType { get; internal set; }
        public ulong BitMask => BitMaskSet;

        /// <summary>Number of values of a VALUE, ASCII (characters) or VAL_BLK.</summary>
        public int NumberOfElements => getNumberOfElements();

        public int getNumberOfElements()
        {
            if (MatrixDimSet != null) return MatrixDimSet.Aggregate(1, (a, b) => a * Math.Max(1, b));
            return Number > 0 ? Number : 1;
        }
    }

    public sealed class A2LAXIS_PTS : A2LRECORD_LAYOUT_REF
    {
        internal string InputQuantity;
        public int MaxAxisPoints { get; internal set; }
        public A2LMEASUREMENT RefMeasurement => getParent<A2LPROJECT>()?.findMeasurement(InputQuantity);
    }

    /// <summary>An axis of a CURVE, MAP or CUBOID. Name is the input quantity.</summary>
    public sealed class A2LAXIS_DESCR : A2LCONVERSION_REF
    {
        internal string AxisPtsRef, CurveAxisRef;
        internal double[] FixAxisPoints;

        public AXIS_TYPE AxisType { get; internal set; }
        public int MaxAxisPoints { get; internal set; }
        public A2LAXIS_PTS RefAxisPtsRef => getParent<A2LPROJECT>()?.findChar(AxisPtsRef) as A2LAXIS_PTS;
        public A2LRECORD_LAYOUT_REF RefCurveAxisRef => getParent<A2LPROJECT>()?.findChar(CurveAxisRef);
        public A2LMEASUREMENT RefMeasurement => getParent<A2LPROJECT>()?.findMeasurement(Name);
    }

    public sealed class A2LMEASUREMENT : A2LCONVERSION_REF
    {
        internal int[] MatrixDimSet;

        public DATA_TYPE DataType { get; internal set; }
        public ulong BitMask { get; internal set; } = ulong.MaxValue;
        /// <summary>Array dimensions x, y, z (1 where unused).</summary>
        public int[] MatrixDim => MatrixDimSet ?? new[] { 1, 1, 1 };

        /// <summary>The DIDs (data identifiers) of the measurement's elements, from its WELSALIX_BF_BLOB.</summary>
        public WELSALIX.WELSALIX_BF_BLOB.DIDType[] DIDs => getNode<WELSALIX.WELSALIX_BF_BLOB>(false)?.DIDs;

        public int getArraySize() => MatrixDim.Aggregate(1, (a, b) => a * Math.Max(1, b));

        /// <summary>Byte offset of element (x, y) from the measurement's address.</summary>
        public uint getAddressOffset(int x, int y)
        {
            return (uint)((y * Math.Max(1, MatrixDim[0]) + x) * DataType.getSizeInByte());
        }

        /// <summary>Bit offset of the value inside its DID's record: kept in the upper 16 bits of the DID value.</summary>
        public static int GetBitOffset(uint did) => (int)(did >> 16);
    }

    public sealed class A2LMEMORY_SEGMENT : A2LREFBASE
    {
        public string PrgType { get; internal set; }
        public string MemoryType { get; internal set; }
        public uint Address { get; internal set; }
        public uint Size { get; internal set; }
        /// <summary>ROM/EPROM memory and code or reserved segments cannot be written.</summary>
        public bool IsReadOnly => MemoryType == "ROM" || MemoryType == "EPROM" || PrgType == "CODE" || PrgType == "RESERVED";
    }

    /// <summary>One entry of a RECORD_LAYOUT (FNC_VALUES, AXIS_PTS_X, NO_AXIS_PTS_Y, RESERVED…).</summary>
    public sealed class A2LRECORD_LAYOUT_ITEM
    {
        public string Kind { get; internal set; }
        public int Position { get; internal set; }
        public DATA_TYPE DataType { get; internal set; }
        /// <summary>FNC_VALUES: ROW_DIR / COLUMN_DIR; AXIS_PTS_x: INDEX_INCR / INDEX_DECR.</summary>
        public string IndexMode { get; internal set; }
        /// <summary>Axis index 0..4 (X..5) of an axis item, -1 otherwise.</summary>
        internal int Axis = -1;
    }

    public sealed class A2LRECORD_LAYOUT : A2LNAMEDNODE
    {
        internal readonly List<A2LRECORD_LAYOUT_ITEM> Items = new List<A2LRECORD_LAYOUT_ITEM>();
        internal readonly int[] FixNoAxisPts = new int[5];
        public bool StaticLayout { get; internal set; }

        public A2LRECORD_LAYOUT_ITEM FncValues => Items.FirstOrDefault(i => i.Kind == "FNC_VALUES");
    }

    public sealed class A2LMODULE : A2LREFBASE
    {
        internal readonly Dictionary<string, A2LCOMPU_METHOD> CompuMethods = new Dictionary<string, A2LCOMPU_METHOD>();
        internal readonly Dictionary<string, A2LCOMPU_TAB_BASE> CompuTabs = new Dictionary<string, A2LCOMPU_TAB_BASE>();
        internal readonly Dictionary<string, A2LRECORD_LAYOUT> RecordLayouts = new Dictionary<string, A2LRECORD_LAYOUT>();
        /// <summary>Functions and groups by name.</summary>
        internal readonly Dictionary<string, A2LREFBASE> Functions = new Dictionary<string, A2LREFBASE>();
        internal BYTEORDER_TYPE ByteOrder = BYTEORDER_TYPE.NotSet;
    }

    public sealed class A2LPROJECT : A2LREFBASE
    {
        public Dictionary<string, A2LMEASUREMENT> MeasDict { get; } = new Dictionary<string, A2LMEASUREMENT>();
        /// <summary>Characteristics and axis point objects by name.</summary>
        public Dictionary<string, A2LRECORD_LAYOUT_REF> CharDict { get; } = new Dictionary<string, A2LRECORD_LAYOUT_REF>();

        internal A2LMEASUREMENT findMeasurement(string name) => name != null && MeasDict.TryGetValue(name, out var m) ? m : null;
        internal A2LRECORD_LAYOUT_REF findChar(string name) => name != null && CharDict.TryGetValue(name, out var c) ? c : null;
    }
}
