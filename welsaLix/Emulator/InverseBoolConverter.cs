// Binding helper of the emulator views (part 011): not.
using System;
using System.Globalization;
using System.Windows.Data;

namespace welsaLix.Emulator
{
    internal sealed class InverseBoolConverter : IValueConverter
    {
        public static readonly InverseBoolConverter Instance = new InverseBoolConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
