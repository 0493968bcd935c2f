// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): reader of .a2l files
// (ASAM MCD-2 MC syntax). Reads only the blocks whose content the program uses; others are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    public sealed class A2LParser
    {
        private struct Token
        {
            public string Text;
            public bool Quoted;
            public override string ToString() => Text;
        }

        /// <summary>A /begin … /end block: its keyword, its plain tokens and its sub-blocks (in order).</summary>
        private sealed class Block
        {
            public string Keyword;
            public readonly List<Token> Tokens = new List<Token>();
            public readonly List<Block> Blocks = new List<Block>();

            public string Str(int i) => i < Tokens.Count ? Tokens[i].Text : null;

            /// <summary>Arguments of an optional keyword found after the fixed parameters.</summary>
            public string[] Kw(string keyword, int count, int from)
            {
                for (int i = from; i < Tokens.Count; i++)
                    if (!Tokens[i].Quoted && Tokens[i].Text == keyword)
                    {
                        var args = new List<string>();
                        for (int j = i + 1; j < Tokens.Count && args.Count < count; j++) args.Add(Tokens[j].Text);
                        return args.ToArray();
                    }
                return null;
            }

            public bool Has(string keyword, int from)
            {
                for (int i = from; i < Tokens.Count; i++)
                    if (!Tokens[i].Quoted && Tokens[i].Text == keyword) return true;
                return false;
            }
        }

        /// <summary>Reads an .a2l file into a project tree.</summary>
        public static A2LPROJECT Load(string path)
        {
            // Latin-1 unless the file starts with a byte order mark
            using (var reader = new StreamReader(path, Encoding.Latin1, true))
                return Parse(reader.ReadToEnd());
        }

        /// <summary>Builds the project tree of an .a2l text.</summary>
        public static A2LPROJECT Parse(string text)
        {
            var root = new Block { Keyword = "" };
            var stack = new Stack<Block>();
            stack.Push(root);
            var tokens = tokenize(text).GetEnumerator();
            while (tokens.MoveNext())
            {
                var t = tokens.Current;
                if (!t.Quoted && t.Text == "/begin")
                {
                    if (!tokens.MoveNext()) break;
                    var b = new Block { Keyword = tokens.Current.Text };
                    var parent = stack.Peek();
                    parent.Blocks.Add(b);
                    stack.Push(b);
                }
                else if (!t.Quoted && t.Text == "/end")
                {
                    tokens.MoveNext();
                    if (stack.Count > 1) stack.Pop();
                }
                else
                    stack.Peek().Tokens.Add(t);
            }
            var pb = root.Blocks.FirstOrDefault(b => b.Keyword == "PROJECT")
                ?? throw new FormatException("No PROJECT block in the A2L text");
            var project = new A2LPROJECT { Type = A2LType.A2L_TYPE_PROJECT, Name = pb.Str(0), Description = pb.Str(1) };
            foreach (var mb in pb.Blocks.Where(b => b.Keyword == "MODULE"))
                readModule(project, mb);
            return project;
        }

        private static IEnumerable<Token> tokenize(string s)
        {
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? n : e + 2;
                    continue;
                }
                if (c == '/' && i + 1 < n && s[i + 1] == '/')
                {
                    while (i < n && s[i] != '\n') i++;
                    continue;
                }
                if (c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (s[i] == '\\' && i + 1 < n) { sb.Append(s[i + 1] == 'n' ? '\n' : s[i + 1]); i += 2; continue; }
                        if (s[i] == '"')
                        {
                            if (i + 1 < n && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    i++;
                    yield return new Token { Text = sb.ToString(), Quoted = true };
                    continue;
                }
                int st = i;
                while (i < n && !char.IsWhiteSpace(s[i]) && s[i] != '"') i++;
                yield return new Token { Text = s.Substring(st, i - st) };
            }
        }

        internal static double num(string s)
        {
            s = s.Trim();
            bool neg = s.StartsWith("-");
            string t = neg ? s.Substring(1) : s;
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                double v = ulong.Parse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return neg ? -v : v;
            }
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static BYTEORDER_TYPE byteOrder(string s) =>
            s == "MSB_FIRST" ? BYTEORDER_TYPE.MSB_FIRST : s == "MSB_LAST" ? BYTEORDER_TYPE.MSB_LAST : BYTEORDER_TYPE.NotSet;

        private static DATA_TYPE dataType(string s) => (DATA_TYPE)Enum.Parse(typeof(DATA_TYPE), s);

        private static void readModule(A2LPROJECT project, Block mb)
        {
            var module = new A2LMODULE { Type = A2LType.A2L_TYPE_MODULE, Name = mb.Str(0), Description = mb.Str(1) };
            project.addChild(module);
            foreach (var b in mb.Blocks)
            {
                switch (b.Keyword)
                {
                    case "MOD_COMMON":
                        var bo = b.Kw("BYTE_ORDER", 1, 1);
                        if (bo != null) module.ByteOrder = byteOrder(bo[0]);
                        break;
                    case "MOD_PAR":
                        foreach (var sb in b.Blocks.Where(x => x.Keyword == "MEMORY_SEGMENT"))
                            module.addChild(new A2LMEMORY_SEGMENT
                            {
                                Type = A2LType.A2L_TYPE_MEMORY_SEGMENT, Name = sb.Str(0), Description = sb.Str(1),
                                PrgType = sb.Str(2), MemoryType = sb.Str(3),
                                Address = (uint)num(sb.Str(5)), Size = (uint)num(sb.Str(6)),
                            });
                        break;
                    case "MEASUREMENT":
                        var m = readMeasurement(b);
                        module.addChild(m);
                        project.MeasDict[m.Name] = m;
                        break;
                    case "CHARACTERISTIC":
                        var c = readCharacteristic(b);
                        module.addChild(c);
                        project.CharDict[c.Name] = c;
                        break;
                    case "AXIS_PTS":
                        var a = readAxisPts(b);
                        module.addChild(a);
                        project.CharDict[a.Name] = a;
                        break;
                    case "RECORD_LAYOUT":
                        var rl = readRecordLayout(b);
                        module.addChild(rl);
                        module.RecordLayouts[rl.Name] = rl;
                        break;
                    case "COMPU_METHOD":
                        var cm = readCompuMethod(b);
                        module.addChild(cm);
                        module.CompuMethods[cm.Name] = cm;
                        break;
                    case "COMPU_TAB":
                    case "COMPU_VTAB":
                    case "COMPU_VTAB_RANGE":
                        var ct = readCompuTab(b);
                        module.addChild(ct);
                        module.CompuTabs[ct.Name] = ct;
                        break;
                    case "FUNCTION":
                    case "GROUP":
                        var f = new A2LREFBASE
                        {
                            Type = b.Keyword == "FUNCTION" ? A2LType.A2L_TYPE_FUNCTION : A2LType.A2L_TYPE_GROUP,
                            Name = b.Str(0), Description = b.Str(1),
                        };
                        readAnnotations(f, b);
                        foreach (var rb in b.Blocks)
                        {
                            if (!referenceKinds.Contains(rb.Keyword)) continue;
                            var rt = (A2LType)Enum.Parse(typeof(A2LType), "A2L_TYPE_" + rb.Keyword);
                            var r = new A2LREFERENCE { Type = rt, Name = rb.Keyword };
                            r.Names.AddRange(rb.Tokens.Select(t => t.Text));
                            f.addChild(r);
                        }
                        module.addChild(f);
                        module.Functions[f.Name] = f;
                        break;
                    case "IF_DATA":
                        readIfData(module, b);
                        break;
                }
            }
        }

        private static readonly HashSet<string> referenceKinds = new HashSet<string>
        {
            "DEF_CHARACTERISTIC", "REF_CHARACTERISTIC", "IN_MEASUREMENT", "OUT_MEASUREMENT",
            "LOC_MEASUREMENT", "REF_MEASUREMENT", "SUB_FUNCTION", "SUB_GROUP",
        };

        private static void readAnnotations(A2LREFBASE node, Block b)
        {
            foreach (var ab in b.Blocks.Where(x => x.Keyword == "ANNOTATION"))
                foreach (var tb in ab.Blocks.Where(x => x.Keyword == "ANNOTATION_TEXT"))
                    node.Annotations.Add(string.Concat(tb.Tokens.Select(t => t.Text)));
        }

        /// <summary>Optional keywords shared by measurements, characteristics, axis descriptions and axis points.</summary>
        private static void readCommon(A2LCONVERSION_REF node, Block b, int fixedCount)
        {
            node.FormatStr = b.Kw("FORMAT", 1, fixedCount)?[0];
            node.PhysUnit = b.Kw("PHYS_UNIT", 1, fixedCount)?[0];
            var bo = b.Kw("BYTE_ORDER", 1, fixedCount);
            if (bo != null) node.ByteOrderSet = byteOrder(bo[0]);
            if (node is A2LREFBASE rb) readAnnotations(rb, b);
            if (node is A2LRECORD_LAYOUT_REF rl)
            {
                rl.ReadOnly = b.Has("READ_ONLY", fixedCount);
                var ex = b.Kw("EXTENDED_LIMITS", 2, fixedCount);
                rl.LowerLimitEx = ex != null ? num(ex[0]) : rl.LowerLimit;
                rl.UpperLimitEx = ex != null ? num(ex[1]) : rl.UpperLimit;
            }
            foreach (var ib in b.Blocks.Where(x => x.Keyword == "IF_DATA"))
                readIfData(node, ib);
        }

        private static int[] matrixDim(Block b, int from)
        {
            int i = -1;
            for (int k = from; k < b.Tokens.Count; k++)
                if (!b.Tokens[k].Quoted && (b.Tokens[k].Text == "MATRIX_DIM" || b.Tokens[k].Text == "ARRAY_SIZE")) { i = k; break; }
            if (i < 0) return null;
            var dims = new List<int>();
            for (int k = i + 1; k < b.Tokens.Count && dims.Count < 3 && char.IsDigit(b.Tokens[k].Text[0]); k++)
                dims.Add((int)num(b.Tokens[k].Text));
            while (dims.Count < 3) dims.Add(1);
            return dims.ToArray();
        }

        private static A2LMEASUREMENT readMeasurement(Block b)
        {
            // Name LongIdentifier Datatype Conversion Resolution Accuracy LowerLimit UpperLimit
            var m = new A2LMEASUREMENT
            {
                Type = A2LType.A2L_TYPE_MEASUREMENT, Name = b.Str(0), Description = b.Str(1),
                DataType = dataType(b.Str(2)), Conversion = b.Str(3),
                LowerLimit = num(b.Str(6)), UpperLimit = num(b.Str(7)),
            };
            var adr = b.Kw("ECU_ADDRESS", 1, 8);
            if (adr != null) m.Address = (uint)num(adr[0]);
            var bm = b.Kw("BIT_MASK", 1, 8);
            if (bm != null) m.BitMask = (ulong)num(bm[0]);
            m.MatrixDimSet = matrixDim(b, 8);
            readCommon(m, b, 8);
            return m;
        }

        private static A2LCHARACTERISTIC readCharacteristic(Block b)
        {
            // Name LongIdentifier Type Address Deposit MaxDiff Conversion LowerLimit UpperLimit
            var c = new A2LCHARACTERISTIC
            {
                Type = A2LType.A2L_TYPE_CHARACTERISTIC, Name = b.Str(0), Description = b.Str(1),
                CharType = (CHAR_TYPE)Enum.Parse(typeof(CHAR_TYPE), b.Str(2)),
                Address = (uint)num(b.Str(3)), Deposit = b.Str(4), Conversion = b.Str(6),
                LowerLimit = num(b.Str(7)), UpperLimit = num(b.Str(8)),
            };
            var nb = b.Kw("NUMBER", 1, 9);
            if (nb != null) c.Number = (int)num(nb[0]);
            var bm = b.Kw("BIT_MASK", 1, 9);
            if (bm != null) c.BitMaskSet = (ulong)num(bm[0]);
            c.MatrixDimSet = matrixDim(b, 9);
            readCommon(c, b, 9);
            foreach (var ab in b.Blocks.Where(x => x.Keyword == "AXIS_DESCR"))
                c.addChild(readAxisDescr(ab));
            return c;
        }

        private static A2LAXIS_DESCR readAxisDescr(Block b)
        {
            // Attribute InputQuantity Conversion MaxAxisPoints LowerLimit UpperLimit
            var a = new A2LAXIS_DESCR
            {
                Type = A2LType.A2L_TYPE_AXIS_DESCR, AxisType = (AXIS_TYPE)Enum.Parse(typeof(AXIS_TYPE), b.Str(0)),
                Name = b.Str(1), Conversion = b.Str(2), MaxAxisPoints = (int)num(b.Str(3)),
                LowerLimit = num(b.Str(4)), UpperLimit = num(b.Str(5)),
            };
            a.AxisPtsRef = b.Kw("AXIS_PTS_REF", 1, 6)?[0];
            a.CurveAxisRef = b.Kw("CURVE_AXIS_REF", 1, 6)?[0];
            var par = b.Kw("FIX_AXIS_PAR", 3, 6);
            var dist = b.Kw("FIX_AXIS_PAR_DIST", 3, 6);
            if (par != null)
                a.FixAxisPoints = Enumerable.Range(0, (int)num(par[2])).Select(i => num(par[0]) + i * Math.Pow(2, num(par[1]))).ToArray();
            else if (dist != null)
                a.FixAxisPoints = Enumerable.Range(0, (int)num(dist[2])).Select(i => num(dist[0]) + i * num(dist[1])).ToArray();
            var list = b.Blocks.FirstOrDefault(x => x.Keyword == "FIX_AXIS_PAR_LIST");
            if (list != null) a.FixAxisPoints = list.Tokens.Select(t => num(t.Text)).ToArray();
            readCommon(a, b, 6);
            return a;
        }

        private static A2LAXIS_PTS readAxisPts(Block b)
        {
            // Name LongIdentifier Address InputQuantity Deposit MaxDiff Conversion MaxAxisPoints LowerLimit UpperLimit
            var a = new A2LAXIS_PTS
            {
                Type = A2LType.A2L_TYPE_AXIS_PTS, Name = b.Str(0), Description = b.Str(1), Address = (uint)num(b.Str(2)),
                InputQuantity = b.Str(3), Deposit = b.Str(4), Conversion = b.Str(6), MaxAxisPoints = (int)num(b.Str(7)),
                LowerLimit = num(b.Str(8)), UpperLimit = num(b.Str(9)),
            };
            readCommon(a, b, 10);
            return a;
        }

        private static readonly string[] axisNames = { "X", "Y", "Z", "4", "5" };

        private static A2LRECORD_LAYOUT readRecordLayout(Block b)
        {
            var rl = new A2LRECORD_LAYOUT { Type = A2LType.A2L_TYPE_RECORD_LAYOUT, Name = b.Str(0) };
            var t = b.Tokens;
            for (int i = 1; i < t.Count; i++)
            {
                string kw = t[i].Text;
                int sep = kw.LastIndexOf('_');
                int axis = sep > 0 ? Array.IndexOf(axisNames, kw.Substring(sep + 1)) : -1;
                string kind = axis >= 0 ? kw.Substring(0, sep) : kw;
                switch (kind)
                {
                    case "FNC_VALUES":
                    case "AXIS_PTS":
                        rl.Items.Add(new A2LRECORD_LAYOUT_ITEM { Kind = kw, Axis = axis, Position = (int)num(t[i + 1].Text), DataType = dataType(t[i + 2].Text), IndexMode = t[i + 3].Text });
                        i += 4;
                        break;
                    case "NO_AXIS_PTS":
                    case "SRC_ADDR":
                    case "RIP_ADDR":
                    case "OFFSET":
                    case "SHIFT_OP":
                    case "DIST_OP":
                    case "NO_RESCALE":
                    case "IDENTIFICATION":
                        rl.Items.Add(new A2LRECORD_LAYOUT_ITEM { Kind = kind, Axis = axis, Position = (int)num(t[i + 1].Text), DataType = dataType(t[i + 2].Text) });
                        i += 2;
                        break;
                    case "RESERVED":
                        var size = t[i + 2].Text == "LONG" ? DATA_TYPE.ULONG : t[i + 2].Text == "WORD" ? DATA_TYPE.UWORD : DATA_TYPE.UBYTE;
                        rl.Items.Add(new A2LRECORD_LAYOUT_ITEM { Kind = kind, Position = (int)num(t[i + 1].Text), DataType = size });
                        i += 2;
                        break;
                    case "FIX_NO_AXIS_PTS":
                        rl.FixNoAxisPts[axis] = (int)num(t[i + 1].Text);
                        i += 1;
                        break;
                    case "STATIC_RECORD_LAYOUT":
                        rl.StaticLayout = true;
                        break;
                }
            }
            rl.Items.Sort((x, y) => x.Position.CompareTo(y.Position));
            return rl;
        }

        private static A2LCOMPU_METHOD readCompuMethod(Block b)
        {
            // Name LongIdentifier ConversionType Format Unit
            var cm = new A2LCOMPU_METHOD
            {
                Type = A2LType.A2L_TYPE_COMPU_METHOD, Name = b.Str(0), Description = b.Str(1),
                ConversionType = (CONVERSION_TYPE)Enum.Parse(typeof(CONVERSION_TYPE), b.Str(2)), Format = b.Str(3), Unit = b.Str(4),
            };
            var k = b.Kw("COEFFS", 6, 5);
            if (k != null) cm.Coeffs = k.Select(num).ToArray();
            var lin = b.Kw("COEFFS_LINEAR", 2, 5);
            if (lin != null) cm.Coeffs = new[] { 0, 1, -num(lin[1]), 0, 0, num(lin[0]) };
            if (cm.Coeffs == null && (cm.ConversionType == CONVERSION_TYPE.LINEAR || cm.ConversionType == CONVERSION_TYPE.RAT_FUNC))
                cm.Coeffs = new double[] { 0, 1, 0, 0, 0, 1 };
            cm.CompuTabRef = b.Kw("COMPU_TAB_REF", 1, 5)?[0];
            var fb = b.Blocks.FirstOrDefault(x => x.Keyword == "FORMULA");
            if (fb != null)
            {
                cm.Formula = new Formulas.FormulaEvaluator(fb.Str(0));
                var inv = fb.Kw("FORMULA_INV", 1, 1);
                if (inv != null) cm.FormulaInv = new Formulas.FormulaEvaluator(inv[0]);
            }
            return cm;
        }

        private static A2LCOMPU_TAB_BASE readCompuTab(Block b)
        {
            var t = b.Tokens;
            A2LCOMPU_TAB_BASE tab;
            int i;
            if (b.Keyword == "COMPU_VTAB_RANGE")
            {
                // Name LongIdentifier NumberValueTriples (min max "text")*
                var vr = new A2LCOMPU_VTAB_RANGE();
                int n = (int)num(t[2].Text);
                for (i = 3; i < 3 + 3 * n; i += 3)
                {
                    if (!vr.Verbs.TryGetValue(t[i + 2].Text, out var ranges)) vr.Verbs[t[i + 2].Text] = ranges = new List<sRange>();
                    ranges.Add(new sRange { Min = num(t[i].Text), Max = num(t[i + 1].Text) });
                }
                tab = vr;
                tab.Type = A2LType.A2L_TYPE_COMPU_VTAB_RANGE;
            }
            else
            {
                // Name LongIdentifier ConversionType NumberValuePairs (in out)*
                int n = (int)num(t[3].Text);
                if (t[2].Text == "TAB_VERB")
                {
                    var vt = new A2LCOMPU_VTAB { Type = A2LType.A2L_TYPE_COMPU_VTAB };
                    for (i = 4; i < 4 + 2 * n; i += 2) vt.Verbs[num(t[i].Text)] = t[i + 1].Text;
                    tab = vt;
                }
                else
                {
                    var ct = new A2LCOMPU_TAB { Type = A2LType.A2L_TYPE_COMPU_TAB };
                    for (i = 4; i < 4 + 2 * n; i += 2) ct.Values[(float)num(t[i].Text)] = num(t[i + 1].Text);
                    tab = ct;
                }
            }
            tab.Name = t[0].Text;
            tab.Description = t[1].Text;
            tab.DefaultValue = b.Kw("DEFAULT_VALUE", 1, i)?[0];
            return tab;
        }

        private static readonly Dictionary<string, Type> ifDataTypes = new Dictionary<string, Type>
        {
            { "WELSALIX_BASE_CONFIG", typeof(WELSALIX.WELSALIX_BASE_CONFIG) },
            { "WELSALIX_LOG_BY_IDENTIFIER", typeof(WELSALIX.WELSALIX_LOG_BY_IDENTIFIER) },
            { "WELSALIX_LOG_BY_ADDRESS", typeof(WELSALIX.WELSALIX_LOG_BY_ADDRESS) },
            { "WELSALIX_LOG_BY_PATCH", typeof(WELSALIX.WELSALIX_LOG_BY_PATCH) },
            { "WELSALIX_BF_BLOB", typeof(WELSALIX.WELSALIX_BF_BLOB) },
            { "BF_DYNAMIC_DID", typeof(WELSALIX.BF_DYNAMIC_DID) },
            { "BF_UNLOCK", typeof(WELSALIX.BF_UNLOCK) },
            { "BF_SECURITY_ACCESS", typeof(WELSALIX.BF_SECURITY_ACCESS) },
            { "XCP_ON_CAN", typeof(XCP.A2LXCP_MEDIA) },
            { "CAN_FD", typeof(XCP.A2LXCP_CAN_FD) },
            { "TP_BLOB", typeof(CCP.A2LCCP_TP_BLOB) },
        };

        /// <summary>Keywords that differ from the property names.</summary>
        private static readonly Dictionary<string, string> ifDataKeywords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BAUDRATE", "Baudrate" },
            { "CAN_FD_DATA_TRANSFER_BAUDRATE", "DataTransferBaudrate" },
        };

        /// <summary>IF_DATA WELSALIX / XCP / ASAP1B_CCP: each known block becomes a node under the owner;
        /// a keyword that names a property sets it from the values that follow.</summary>
        private static void readIfData(A2LNODE owner, Block b)
        {
            foreach (var sb in b.Blocks)
            {
                if (ifDataTypes.TryGetValue(sb.Keyword, out var type))
                {
                    var node = (A2LNODE)Activator.CreateInstance(type);
                    node.Type = A2LType.A2L_TYPE_IF_DATA;
                    node.Name = sb.Keyword;
                    setProperties(node, sb);
                    owner.addChild(node);
                    readIfData(node, sb);
                }
                else
                    readIfData(owner, sb);
            }
        }

        private static void setProperties(A2LNODE node, Block b)
        {
            var t = b.Tokens;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Quoted) continue;
                string name = ifDataKeywords.TryGetValue(t[i].Text, out var alias) ? alias : t[i].Text;
                var prop = node.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null || !prop.CanWrite || prop.DeclaringType == typeof(A2LNODE)) continue;
                var pt = prop.PropertyType;
                if (pt.IsArray)
                {
                    var et = pt.GetElementType();
                    var vals = new List<object>();
                    while (i + 1 < t.Count && isNumber(t[i + 1].Text)) vals.Add(convert(t[++i].Text, et));
                    var arr = Array.CreateInstance(et, vals.Count);
                    for (int k = 0; k < vals.Count; k++) arr.SetValue(vals[k], k);
                    prop.SetValue(node, arr);
                }
                else if (pt == typeof(bool) && (i + 1 >= t.Count || !isBool(t[i + 1].Text)))
                    prop.SetValue(node, true);
                else if (i + 1 < t.Count)
                    prop.SetValue(node, convert(t[++i].Text, pt));
            }
        }

        private static bool isNumber(string s) => s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '-' && s.Length > 1);
        private static bool isBool(string s) => s == "0" || s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase);

        private static object convert(string s, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(string)) return s;
            var valueField = type.GetField("Value");
            if (valueField != null)
            {
                object o = Activator.CreateInstance(type);
                valueField.SetValue(o, convert(s, valueField.FieldType));
                return o;
            }
            double d = num(s);
            return type == typeof(double) || type == typeof(float) ? Convert.ChangeType(d, type, CultureInfo.InvariantCulture)
                : Convert.ChangeType(Convert.ToDecimal(d), type, CultureInfo.InvariantCulture);
        }
    }
}
