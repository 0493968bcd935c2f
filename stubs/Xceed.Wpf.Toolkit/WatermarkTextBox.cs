// Stand-in for Extended.Wpf.Toolkit's WatermarkTextBox (not served): a TextBox that shows its watermark while empty.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(nameof(Watermark), typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateWatermark()));

        private Brush _background;

        public object Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateWatermark();
        }

        // the watermark is painted as the background while the box is empty
        private void UpdateWatermark()
        {
            bool show = string.IsNullOrEmpty(Text) && Watermark != null;
            if (show && _background == null)
            {
                _background = Background ?? Brushes.White;
                var label = new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Background = _background, Margin = new Thickness(2, 0, 0, 0) };
                Background = new VisualBrush(label) { AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center, Stretch = Stretch.None };
            }
            else if (!show && _background != null)
            {
                Background = _background;
                _background = null;
            }
        }
    }
}
