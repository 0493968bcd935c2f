// Stand-in for Extended.Wpf.Toolkit's IntegerUpDown (not served): a nullable int kept at or above Minimum, stepped by Up/Down keys.
using System;
using System.Globalization;
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UpDownBase<int?>
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MinValue));

        public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

        protected override bool TryParse(string text, out int? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var number))
                return false;
            value = Math.Max(Minimum, number);
            return true;
        }

        protected override string Format(int? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

        protected override int? Step(int? value, int direction) => (int)Math.Min(int.MaxValue, Math.Max(Minimum, (long)(value ?? 0) + direction));
    }
}
