// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): evaluator of A2L FORMULA
// conversions (variable X1 or X; + - * / ^ (power), parentheses, the C math functions of ASAM MCD-2 MC).
using System;
using System.Globalization;

namespace bravelia.ASAP2.Formulas
{
    public sealed class FormulaEvaluator : IEvaluator
    {
        private readonly Func<double, double> f;
        private readonly string text;
        private int pos;

        public FormulaEvaluator(string formula)
        {
            text = formula.Replace(" ", string.Empty);
            f = expression();
            if (pos != text.Length) throw new FormatException("Unexpected '" + text.Substring(pos) + "' in formula " + formula);
        }

        public double eval(double x) => f(x);

        private bool eat(char c)
        {
            if (pos < text.Length && text[pos] == c) { pos++; return true; }
            return false;
        }

        // expression := term (('+'|'-') term)*
        private Func<double, double> expression()
        {
            var l = term();
            while (true)
            {
                var a = l;
                if (eat('+')) { var r = term(); l = x => a(x) + r(x); }
                else if (eat('-')) { var r = term(); l = x => a(x) - r(x); }
                else return l;
            }
        }

        // term := power (('*'|'/') power)*
        private Func<double, double> term()
        {
            var l = power();
            while (true)
            {
                var a = l;
                if (eat('*')) { var r = power(); l = x => a(x) * r(x); }
                else if (eat('/')) { var r = power(); l = x => a(x) / r(x); }
                else return l;
            }
        }

        // power := unary ('^' power)?
        private Func<double, double> power()
        {
            var b = unary();
            if (!eat('^')) return b;
            var e = power();
            return x => Math.Pow(b(x), e(x));
        }

        private Func<double, double> unary()
        {
            if (eat('-')) { var u = unary(); return x => -u(x); }
            if (eat('+')) return unary();
            return primary();
        }

        private Func<double, double> primary()
        {
            if (eat('('))
            {
                var e = expression();
                if (!eat(')')) throw new FormatException("Missing ')' in formula " + text);
                return e;
            }
            int start = pos;
            if (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
            {
                if (text.Length > pos + 1 && text[pos] == '0' && (text[pos + 1] == 'x' || text[pos + 1] == 'X'))
                {
                    pos += 2;
                    while (pos < text.Length && Uri.IsHexDigit(text[pos])) pos++;
                    double h = Convert.ToUInt64(text.Substring(start + 2, pos - start - 2), 16);
                    return x => h;
                }
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.' || text[pos] == 'e' || text[pos] == 'E'
                       || (text[pos] == '-' || text[pos] == '+') && (text[pos - 1] == 'e' || text[pos - 1] == 'E'))) pos++;
                double c = double.Parse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                return x => c;
            }
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
            string name = text.Substring(start, pos - start).ToLowerInvariant();
            if (name == "x" || name == "x1") return x => x;
            if (!eat('(')) throw new FormatException("Unknown name '" + name + "' in formula " + text);
            var arg = expression();
            Func<double, double> arg2 = null;
            if (eat(',')) arg2 = expression();
            if (!eat(')')) throw new FormatException("Missing ')' in formula " + text);
            switch (name)
            {
                case "abs": case "fabs": return x => Math.Abs(arg(x));
                case "sqrt": return x => Math.Sqrt(arg(x));
                case "exp": return x => Math.Exp(arg(x));
                case "log": return x => Math.Log(arg(x));
                case "log10": return x => Math.Log10(arg(x));
                case "sin": return x => Math.Sin(arg(x));
                case "cos": return x => Math.Cos(arg(x));
                case "tan": return x => Math.Tan(arg(x));
                case "asin": return x => Math.Asin(arg(x));
                case "acos": return x => Math.Acos(arg(x));
                case "atan": return x => Math.Atan(arg(x));
                case "sinh": return x => Math.Sinh(arg(x));
                case "cosh": return x => Math.Cosh(arg(x));
                case "tanh": return x => Math.Tanh(arg(x));
                case "ceil": return x => Math.Ceiling(arg(x));
                case "floor": return x => Math.Floor(arg(x));
                case "pow" when arg2 != null: return x => Math.Pow(arg(x), arg2(x));
                case "fmod" when arg2 != null: return x => arg(x) % arg2(x);
                default: throw new FormatException("Unknown function '" + name + "' in formula " + text);
            }
        }
    }
}
