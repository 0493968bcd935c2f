/*
 * On a right-button press, focuses the tree item under the pointer, found by searching up the
 * visual tree from the element that was hit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace welsaLix.Chart
{
	public class ExTreeView : TreeView
	{
		protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseRightButtonDown(e);

			TreeViewItem treeViewItem = UiHelper.VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);
			if (treeViewItem == null)
			{
				return;
			}
			treeViewItem.Focus();
		}
    }
}
