using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace welsaLix.Chart;

/// <summary>
/// Base class for the data that needs to be bound
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    protected internal const string
        PREFIX_UP = "⯅ ",
        PREFIX_DOWN = "⯆ ";

    /// <summary>
    /// Event that triggered if a property has been changed.
    /// Note that this is the event that WPF interacts with.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Shared by all view models. WindowTextBrush follows the system colours.
    /// </summary>
    protected internal static SolidColorBrush[] mDiffBrushes = new SolidColorBrush[] { new SolidColorBrush(Colors.DarkGreen), SystemColors.WindowTextBrush, new SolidColorBrush(Colors.Red) };

    //Called if a particular property has been changed
    //This passes the event further
    /// <summary>
    /// Passes the event it gets further
    /// </summary>
    /// <param name="property"></param>
    public void OnPropertyChanged(string property)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }

    /// <summary>
    /// Sets a backing field and raises PropertyChanged when the value changes
    /// </summary>
    /// <returns>True if the value has changed</returns>
    protected bool SetValue<T>(string property, ref T field, T value, bool notify = true)
    {
        // The default comparer decides equality; an equal value changes nothing and raises no
        // event.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        // With notify false the field is updated silently.
        if (notify)
            OnPropertyChanged(property);
        return true;
    }
}
