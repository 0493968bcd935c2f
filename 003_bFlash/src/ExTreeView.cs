/*
 * Right-clicking in this tree view focuses, and so selects, the item under the mouse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace welsaLix.Common {

	/// <summary>
	/// https://stackoverflow.com/questions/2172124/how-to-select-a-treeviewitem-with-right-click
	/// </summary>
	public class ExTreeView : TreeView {
		protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e) {
			base.OnPreviewMouseRightButtonDown(e);

			var tvItem = (e.OriginalSource as DependencyObject).GetParent<TreeViewItem>();
			// Clicks on empty space find no item and change nothing.
			if (tvItem == null)
				return;

			tvItem.Focus();
		}
	}
}
