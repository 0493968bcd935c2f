/*
 * Code-behind for a control that edits a table-backed text value through a TabValueViewModel. The
 * lower and upper limit commands set the text to the first or last entry of Items, and the unit
 * command is passed on to the value.
 */
using welsaLix.Common;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;

namespace welsaLix.Emulator
{
	public sealed partial class TabValueCtrl
	{
		public TabValueCtrl()
		{
			InitializeComponent();
		}

		private void CanExecuteClear(object sender, CanExecuteRoutedEventArgs e)
		{
			var dw = DataContext as TabValueViewModel;
			Debug.Assert(dw != null);

			e.CanExecute = dw.CanEditValues;
		}

		private void IncCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var dw = DataContext as TabValueViewModel;
			Debug.Assert(dw != null);
			if (dw == null)
				return;

			// Enumerable.First and Last throw on an empty sequence, so Items needs at least one
			// entry here.
			if (e.Command == Commands.CmdToLowerLimit)
			{
				dw.Value.Text = dw.Value.Items.First();
			}

			if (e.Command == Commands.CmdToUpperLimit)
			{
				dw.Value.Text = dw.Value.Items.Last();
			}
		}

		/// <summary>
		/// Hands the unit step to the value object unchanged.
		/// </summary>
		private void OnUnitInc(object sender, ExecutedRoutedEventArgs e)
		{
			var dw = DataContext as TabValueViewModel;
			Debug.Assert(dw != null);
			if (dw == null)
				return;

			dw.Value.OnUnitIncrement();
		}
	}
}
