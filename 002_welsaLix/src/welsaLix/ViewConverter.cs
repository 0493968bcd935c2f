/*
 * Three one-way WPF binding converters. Two map null versus non-null values to opposite Visibility
 * states, and one renders a dictionary of completed operations as padded text lines. ConvertBack
 * throws NotSupportedException in each of them.
 */
using welsaLix.Database;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace welsaLix
{
  public class VisibilityConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Any non-null value, including an empty string or zero, counts as present and is shown.
      return value == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
  public class NotNullVisibilityConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Inverse of VisibilityConverter: the element is shown only when the value is null.
      return value == null ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }

  [ValueConversion(typeof(Dictionary<DateTime, CompletedOperation>), typeof(string))]
  public class ListOfOperationsConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // The cast throws on a non-null value of another type, while a null value yields an empty
      // string through the empty fallback below.
      Dictionary<DateTime, CompletedOperation> operations = (Dictionary<DateTime, CompletedOperation>)value;
      StringBuilder textBox = new StringBuilder();
      foreach (KeyValuePair<DateTime, CompletedOperation> oper in operations ?? new Dictionary<DateTime, CompletedOperation>())
      {
        // Each entry becomes one line: the key's date, formatted with the current culture's month
        // name and padded to 30 characters, then the operation type padded to 30, then the path,
        // two spaces and a newline. Lines follow the dictionary's enumeration order.
        textBox.Append(oper.Key.ToString("dd MMMM yyyy HH:mm:ss").PadRight(30)).Append(oper.Value.OperationType.PadRight(30)).Append(oper.Value.OperationPath).Append("  ").Append(Environment.NewLine);
      }
      return textBox.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
