// Stand-in for Extended.Wpf.Toolkit's IntegerUpDown (not served): a nullable int kept within Minimum..Maximum, stepped by Up/Down keys.
using System;
using System.Globalization;
using System.Windows;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UpDownBase<int?>
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MinValue));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MaxValue));

        public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public int Maximum { get => (int)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        protected override bool TryParse(string text, out int? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var number))
                return false;
            value = Math.Max(Minimum, Math.Min(Maximum, number));
            return true;
        }

        protected override string Format(int? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

        protected override int? Step(int? value, int direction) => (int)Math.Max(Minimum, Math.Min(Maximum, (long)(value ?? 0) + direction));
    }
}
