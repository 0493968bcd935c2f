// Stand-in for Extended.Wpf.Toolkit's WatermarkTextBox (not served): a TextBox that shows its watermark while empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(nameof(Watermark), typeof(object), typeof(WatermarkTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public object Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (!string.IsNullOrEmpty(Text) || Watermark == null)
                return;
            var text = new FormattedText(Watermark.ToString(), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point(Padding.Left + BorderThickness.Left + 2, Padding.Top + BorderThickness.Top));
        }
    }
}
