// Stand-in for Extended.Wpf.Toolkit's RangeSlider (not served): two sliders picking a lower and a higher value.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class RangeSlider : UserControl
    {
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RangeSlider), new PropertyMetadata(100.0));
        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(nameof(LowerValue), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RangeSlider)d).RaiseEvent(new RoutedEventArgs(LowerValueChangedEvent, d))));
        public static readonly DependencyProperty HigherValueProperty = DependencyProperty.Register(nameof(HigherValue), typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RangeSlider)d).RaiseEvent(new RoutedEventArgs(HigherValueChangedEvent, d))));
        public static readonly RoutedEvent LowerValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(LowerValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));
        public static readonly RoutedEvent HigherValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(HigherValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));

        public RangeSlider()
        {
            var grid = new Grid();
            grid.Children.Add(CreateSlider(LowerValueProperty, VerticalAlignment.Top));
            grid.Children.Add(CreateSlider(HigherValueProperty, VerticalAlignment.Bottom));
            Content = grid;
        }

        private Slider CreateSlider(DependencyProperty valueProperty, VerticalAlignment alignment)
        {
            var slider = new Slider { VerticalAlignment = alignment };
            slider.SetBinding(Slider.MaximumProperty, new System.Windows.Data.Binding(nameof(Maximum)) { Source = this });
            slider.SetBinding(Slider.ValueProperty, new System.Windows.Data.Binding(valueProperty.Name) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            return slider;
        }

        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double LowerValue { get => (double)GetValue(LowerValueProperty); set => SetValue(LowerValueProperty, value); }
        public double HigherValue { get => (double)GetValue(HigherValueProperty); set => SetValue(HigherValueProperty, value); }

        public event RoutedEventHandler LowerValueChanged { add => AddHandler(LowerValueChangedEvent, value); remove => RemoveHandler(LowerValueChangedEvent, value); }
        public event RoutedEventHandler HigherValueChanged { add => AddHandler(HigherValueChangedEvent, value); remove => RemoveHandler(HigherValueChangedEvent, value); }
    }
}
