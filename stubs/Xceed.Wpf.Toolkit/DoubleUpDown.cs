// Stand-in for Extended.Wpf.Toolkit's DoubleUpDown (not served): a nullable double that Up/Down keys step by Increment.
using System.Globalization;
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : UpDownBase<double?>
    {
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(nameof(Increment), typeof(double?), typeof(DoubleUpDown), new PropertyMetadata((double?)1.0));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register(nameof(FormatString), typeof(string), typeof(DoubleUpDown), new PropertyMetadata(null));

        public double? Increment { get => (double?)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
        public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }

        protected override bool TryParse(string text, out double? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number))
                return false;
            value = number;
            return true;
        }

        protected override string Format(double? value) => value?.ToString(FormatString, CultureInfo.CurrentCulture) ?? string.Empty;

        protected override double? Step(double? value, int direction) => (value ?? 0) + direction * (Increment ?? 1);
    }
}
