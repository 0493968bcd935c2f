/*
 * Code-behind for a WPF control that edits one numeric value through a SingleValueViewModel in its
 * DataContext. Routed command handlers step the value by its Increment, set it to zero, or set it
 * to its Minimum or Maximum, with enablement tied to the view model's CanEditValues. Pressing
 * Enter in a DoubleUpDown field adds or multiplies the typed number into the current value through
 * ModifyValue. ModifyValue asks for confirmation before writing a result that falls outside the
 * limits.
 */
using welsaLix.Common;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;

namespace welsaLix.Emulator
{
	public sealed partial class SingleValueCtrl
	{
		public SingleValueCtrl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Enables the commands bound here only while the view model allows editing; the assert
		/// catches a wrong DataContext in debug builds only.
		/// </summary>
		private void IncCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			var dw = DataContext as SingleValueViewModel;
			Debug.Assert(dw != null);

			e.CanExecute = dw.CanEditValues;
		}

		/// <summary>
		/// One handler serves five commands by comparing e.Command. Increase and decrease move by
		/// Increment without checking Minimum or Maximum here.
		/// </summary>
		private void IncCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var dw = DataContext as SingleValueViewModel;
			Debug.Assert(dw != null);
			if (dw == null)
				return;

			if (e.Command == Commands.CmdIncrease)
			{
				dw.Value.Value += dw.Value.Increment;
			}

			if (e.Command == Commands.CmdDecrease)
			{
				dw.Value.Value -= dw.Value.Increment;
			}

			if (e.Command == Commands.CmdSetToZero)
			{
				dw.Value.Value = 0.0;
			}

			if (e.Command == Commands.CmdToLowerLimit)
			{
				dw.Value.Value = dw.Value.Minimum;
			}

			if (e.Command == Commands.CmdToUpperLimit)
			{
				dw.Value.Value = dw.Value.Maximum;
			}
		}

		/// <summary>
		/// Zero is offered only when the range contains it: Minimum -5 and Maximum 10 enables it,
		/// while Minimum 1 and Maximum 10 disables it.
		/// </summary>
		private void IncCmdCanExecuteZero(object sender, CanExecuteRoutedEventArgs e)
		{
			var dw = DataContext as SingleValueViewModel;
			Debug.Assert(dw != null);

			e.CanExecute = dw.CanEditValues && dw.Value.Minimum <= 0.0 && dw.Value.Maximum >= 0.0;
		}

		private void IncCmdExecutedUnit(object sender, ExecutedRoutedEventArgs e)
		{
			var dw = DataContext as SingleValueViewModel;
			Debug.Assert(dw != null);
			if (dw == null)
				return;

			dw.Value.OnUnitIncrement();
		}

		private void OnPreviewKeyDownAdd(object sender, KeyEventArgs e)
		{
			// An empty field leaves Enter unhandled, so the key is processed as usual.
			if (e.Key == Key.Enter)
			{
				var source = (DoubleUpDown)e.Source;
				if (source.Value.HasValue)
				{
					// Marking the key handled stops the control from processing this Enter itself
					// after the value is applied.
					e.Handled = true;
					ModifyValue(source.Value.Value, CharacteristicValue.modifyAddFunc);
				}
			}
		}

		private void OnPreviewKeyDownMul(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				var source = (DoubleUpDown)e.Source;
				if (source.Value.HasValue)
				{
					e.Handled = true;
					ModifyValue(source.Value.Value, CharacteristicValue.modifyMulFunc);
				}
			}
		}

		/// <summary>
		/// Any delegate other than modifyAddFunc is treated as multiply. For example, current value
		/// 4 and entry 3 give 7 for add and 12 for multiply; with Maximum 10, the result 12
		/// triggers the question box.
		/// </summary>
		private void ModifyValue(double value, ModifyFuncByValue modify)
		{
			var dw = (SingleValueViewModel)DataContext;
			var eval = modify == CharacteristicValue.modifyAddFunc ? dw.Value.Value + value : dw.Value.Value * value;
			if (dw.Value.Minimum > eval || dw.Value.Maximum < eval)
			{
				// Cancel keeps the old value, while OK writes the out-of-range result anyway.
				if (this.ShowMessageBox(MessageBoxImage.Question, this.GetResourceStr("CharacteristicValueOutOfRange", eval, dw.Value.Minimum, dw.Value.Maximum, dw.Unit + Environment.NewLine), this.GetResourceStr("ModifyValue", dw.Node.Name), MessageBoxButton.OKCancel) != MessageBoxResult.OK)
					return;
			}

			dw.Value.Value = eval;
		}
	}
}
