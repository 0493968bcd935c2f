// Stand-in for Extended.Wpf.Toolkit's UpDownBase (not served): a TextBox holding a value that Up/Down keys step.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    public abstract class UpDownBase<T> : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((UpDownBase<T>)d).OnValueChanged(e.OldValue, e.NewValue)));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private bool _syncing;

        public T Value { get => (T)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged { add => AddHandler(ValueChangedEvent, value); remove => RemoveHandler(ValueChangedEvent, value); }

        /// <summary>Parses the text; false when it is no value.</summary>
        protected abstract bool TryParse(string text, out T value);

        /// <summary>Formats a value for the text.</summary>
        protected abstract string Format(T value);

        /// <summary>Steps a value up (+1) or down (-1).</summary>
        protected abstract T Step(T value, int direction);

        private void OnValueChanged(object oldValue, object newValue)
        {
            if (!_syncing)
            {
                _syncing = true;
                Text = Format(Value);
                _syncing = false;
            }
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, ValueChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_syncing)
                return;
            _syncing = true;
            if (TryParse(Text, out var value))
                Value = value;
            _syncing = false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = Step(Value, e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
