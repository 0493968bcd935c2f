// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): COMPU_METHOD and its tables.
using System;
using System.Collections.Generic;
using System.Linq;
using bravelia.ASAP2.Formulas;
using bravelia.Helpers;

namespace bravelia.ASAP2
{
    /// <summary>A conversion raw ↔ physical (COMPU_METHOD).</summary>
    public sealed class A2LCOMPU_METHOD : A2LREFBASE
    {
        /// <summary>The conversion of nodes that name NO_COMPU_METHOD or an unknown method.</summary>
        public static readonly A2LCOMPU_METHOD Identical = new A2LCOMPU_METHOD { Name = "NO_COMPU_METHOD", Format = "%.0", Unit = string.Empty };

        internal string CompuTabRef;
        /// <summary>RAT_FUNC coefficients a..f: phys = (f*raw - c) / (b - e*raw) with a = d = 0 (the usual linear case);
        /// the general case solves a*x² + b*x + c = raw * (d*x² + e*x + f) for x.</summary>
        internal double[] Coeffs;
        /// <summary>FORM: FORMULA and FORMULA_INV (raw from physical; solved numerically when absent).</summary>
        internal IEvaluator Formula, FormulaInv;

        public CONVERSION_TYPE ConversionType { get; internal set; }
        public string Format { get; internal set; }
        public string Unit { get; internal set; }

        public A2LCOMPU_TAB_BASE RefCompuTab
        {
            get
            {
                var module = getParent<A2LMODULE>();
                return CompuTabRef != null && module != null && module.CompuTabs.TryGetValue(CompuTabRef, out var t) ? t : null;
            }
        }

        public double toPhysical(double raw)
        {
            switch (ConversionType)
            {
                case CONVERSION_TYPE.LINEAR:
                case CONVERSION_TYPE.RAT_FUNC:
                    return ratToPhysical(raw);
                case CONVERSION_TYPE.FORM:
                    return Formula != null ? Formula.eval(raw) : raw;
                case CONVERSION_TYPE.TAB_INTP:
                case CONVERSION_TYPE.TAB_NOINTP:
                    return RefCompuTab is A2LCOMPU_TAB tab ? tab.toPhysical(raw, ConversionType == CONVERSION_TYPE.TAB_INTP) : raw;
                default:
                    // identical; a verbal table has no numeric physical value: the raw value stands for its verb
                    return raw;
            }
        }

        public double toRaw(double phys)
        {
            switch (ConversionType)
            {
                case CONVERSION_TYPE.LINEAR:
                case CONVERSION_TYPE.RAT_FUNC:
                    return ratToRaw(phys);
                case CONVERSION_TYPE.FORM:
                    return FormulaInv != null ? FormulaInv.eval(phys) : Formula != null ? solve(phys) : phys;
                case CONVERSION_TYPE.TAB_INTP:
                case CONVERSION_TYPE.TAB_NOINTP:
                    return RefCompuTab is A2LCOMPU_TAB tab ? tab.toRaw(phys, ConversionType == CONVERSION_TYPE.TAB_INTP) : phys;
                default:
                    return phys;
            }
        }

        /// <summary>Raw value whose FORMULA gives phys (secant method).</summary>
        private double solve(double phys)
        {
            double x0 = phys, x1 = phys + 1, f0 = Formula.eval(x0) - phys, f1 = Formula.eval(x1) - phys;
            for (int i = 0; i < 100 && Math.Abs(f1) > 1e-12 && f1 != f0; i++)
            {
                double x2 = x1 - f1 * (x1 - x0) / (f1 - f0);
                x0 = x1; f0 = f1;
                x1 = x2; f1 = Formula.eval(x1) - phys;
            }
            return x1;
        }

        // RAT_FUNC: raw = (a*x² + b*x + c) / (d*x² + e*x + f), x physical
        private double ratToRaw(double x)
        {
            var k = Coeffs;
            return (k[0] * x * x + k[1] * x + k[2]) / (k[3] * x * x + k[4] * x + k[5]);
        }

        private double ratToPhysical(double raw)
        {
            var k = Coeffs;
            double qa = k[0] - raw * k[3], qb = k[1] - raw * k[4], qc = k[2] - raw * k[5];
            if (qa == 0) return -qc / qb;
            double d = Math.Sqrt(qb * qb - 4 * qa * qc);
            return (-qb + d) / (2 * qa);
        }

        /// <summary>Smallest physical step between lo and hi: one raw step of an integer type, else one unit of the last decimal.</summary>
        public double getMinIncrement(double lo, double hi, int decimalCount, DATA_TYPE dataType)
        {
            double dec = Math.Pow(10, -Math.Max(0, decimalCount));
            if (dataType == DATA_TYPE.FLOAT32_IEEE || dataType == DATA_TYPE.FLOAT64_IEEE || dataType == DATA_TYPE.FLOAT16_IEEE)
                return dec;
            double r0 = Math.Round(toRaw(lo));
            double step = Math.Abs(toPhysical(r0 + 1) - toPhysical(r0));
            if (double.IsNaN(step) || double.IsInfinity(step) || step == 0) return dec;
            return step;
        }
    }

    /// <summary>Base of the conversion tables.</summary>
    public abstract class A2LCOMPU_TAB_BASE : A2LREFBASE
    {
        public string DefaultValue { get; internal set; }

        /// <summary>Text for a raw value (the verb, or the table's physical value).</summary>
        internal abstract string toText(double raw);
    }

    /// <summary>Numeric table raw → physical (COMPU_TAB).</summary>
    public sealed class A2LCOMPU_TAB : A2LCOMPU_TAB_BASE
    {
        public SortedList<float, double> Values { get; } = new SortedList<float, double>();

        internal double toPhysical(double raw, bool interpolate)
        {
            if (Values.Count == 0) return raw;
            var keys = Values.Keys;
            if (!interpolate)
            {
                int best = 0;
                for (int i = 1; i < keys.Count; i++)
                    if (Math.Abs(keys[i] - raw) < Math.Abs(keys[best] - raw)) best = i;
                return Values.Values[best];
            }
            if (raw <= keys[0]) return Values.Values[0];
            for (int i = 1; i < keys.Count; i++)
                if (raw <= keys[i])
                    return Values.Values[i - 1] + (raw - keys[i - 1]) * (Values.Values[i] - Values.Values[i - 1]) / (keys[i] - keys[i - 1]);
            return Values.Values[keys.Count - 1];
        }

        internal double toRaw(double phys, bool interpolate)
        {
            if (Values.Count == 0) return phys;
            var keys = Values.Keys;
            var vals = Values.Values;
            int best = 0;
            for (int i = 1; i < vals.Count; i++)
                if (Math.Abs(vals[i] - phys) < Math.Abs(vals[best] - phys)) best = i;
            if (interpolate)
                for (int i = 1; i < vals.Count; i++)
                {
                    double lo = Math.Min(vals[i - 1], vals[i]), hi = Math.Max(vals[i - 1], vals[i]);
                    if (phys >= lo && phys <= hi && hi > lo)
                        return keys[i - 1] + (phys - vals[i - 1]) * (keys[i] - keys[i - 1]) / (vals[i] - vals[i - 1]);
                }
            return keys[best];
        }

        internal override string toText(double raw) => toPhysical(raw, false).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Verbal table: raw value → text (COMPU_VTAB).</summary>
    public sealed class A2LCOMPU_VTAB : A2LCOMPU_TAB_BASE
    {
        public Dictionary<double, string> Verbs { get; } = new Dictionary<double, string>();

        public string toPhysical(double raw) => Verbs.TryGetValue(raw, out var s) ? s : DefaultValue ?? raw.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Raw value of a verb; NaN if the table has no such verb.</summary>
        public double toRaw(string verb)
        {
            foreach (var kv in Verbs)
                if (kv.Value == verb) return kv.Key;
            return double.NaN;
        }

        internal override string toText(double raw) => toPhysical(raw);
    }

    /// <summary>Verbal table: raw range → text (COMPU_VTAB_RANGE).</summary>
    public sealed class A2LCOMPU_VTAB_RANGE : A2LCOMPU_TAB_BASE
    {
        public Dictionary<string, List<sRange>> Verbs { get; } = new Dictionary<string, List<sRange>>();

        public string toPhysical(double raw)
        {
            foreach (var kv in Verbs)
                if (kv.Value.Any(r => raw >= r.Min && raw <= r.Max)) return kv.Key;
            return DefaultValue ?? raw.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Raw value of a verb (the lower end of its first range); NaN if the table has no such verb.</summary>
        public double toRaw(string verb) => Verbs.TryGetValue(verb, out var r) && r.Count > 0 ? r[0].Min : double.NaN;

        internal override string toText(double raw) => toPhysical(raw);
    }
}
