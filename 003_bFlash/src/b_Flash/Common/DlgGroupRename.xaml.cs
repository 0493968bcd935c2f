/*
 * Asks for a new group name, showing the current one focused and fully selected; OK is enabled
 * only while the box is non-empty, which is re-checked on every text change.
 */
using System.Windows;
using System.Windows.Controls;

namespace welsaLix.Common
{
	/// <summary>
	/// DlgGroupRename.xaml の相互作用ロジック
	/// </summary>
	public sealed partial class DlgGroupRename:ModalDialogBase {
		string	groupLabel;

		internal DlgGroupRename(Window owner, string groupLabel):base(owner) {
			InitializeComponent();
			DataContext	=	this;
			tbName.Text	=	GroupLabel	=	groupLabel;
		}

		public string GroupLabel {
			get { return groupLabel; }
			set { groupLabel = value; }
		}

		public bool IsOkEnabled {
			get { return !string.IsNullOrEmpty(tbName.Text); }
		}

		public override void OnApplyTemplate() {
			base.OnApplyTemplate();
			tbName.Focus();
			tbName.SelectAll();
		}

		private void tbName_TextChanged(object sender, TextChangedEventArgs e) {
			OnPropertyChanged("IsOkEnabled");
		}
	}
}
