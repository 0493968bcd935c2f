using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace welsaLix.Common {
	public abstract class ViewModelBase : INotifyPropertyChanged {
		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

		/// <summary>Sets the field to the value; true (and PropertyChanged if notify) when it changed.</summary>
		protected internal bool SetValue<T>(string property, ref T field, T value, bool notify = true) {
			// Uses the default equality comparer; an equal value neither assigns nor notifies.
			if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
				return false;
			field = value;
			// Passing notify false lets the caller assign now and raise PropertyChanged later.
			if (notify)
				OnPropertyChanged(property);
			return true;
		}

		#endregion

		/// <summary>
		/// PREFIX_UP = "⯅ "
		/// </summary>
		public const string PREFIX_UP = "⯅ ";

		/// <summary>
		/// PREFIX_DOWN = "⯆ "
		/// </summary>
		public const string PREFIX_DOWN = "⯆ ";

		/// <summary>
		/// DiffBrushes = new SolidColorBrush[] { _darkGreenBrush, SystemColors.WindowTextBrush, _redBrush } with Index -1/0/1
		/// </summary>
		public static readonly SolidColorBrush[] DiffBrushes = new SolidColorBrush[] {
			new SolidColorBrush(Colors.DarkGreen), SystemColors.WindowTextBrush, new SolidColorBrush(Colors.Red)
		};

	}
}
