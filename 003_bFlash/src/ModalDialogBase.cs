/*
 * Base for modal dialog windows: it centres on its owner, stays out of the taskbar, strips the
 * minimise and maximise buttons through Win32 window styles, and maps Escape to cancel. When shown
 * with ShowDialog, the overridable OK and Cancel handlers close it by setting DialogResult, and
 * OnPropertyChanged feeds bindings.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace welsaLix.Common {
	/// <summary>
	/// Define a Window in modal mode and disable minimise/maximise buttons
	/// </summary>
	public abstract class ModalDialogBase : Window, INotifyPropertyChanged {
		#region Overrides

		protected override void OnSourceInitialized(EventArgs e) {
			base.OnSourceInitialized(e);
			// The native window handle exists only from SourceInitialized on. That is why the
			// modal frame extended style is added and the minimise and maximise bits are cleared
			// here.
			var hwnd = new WindowInteropHelper(this).Handle;
			var value = GetWindowLong(hwnd, GWL_EXSTYLE);
			SetWindowLong(hwnd, GWL_EXSTYLE, value | WS_EX_DLGMODALFRAME);
			value = GetWindowLong(hwnd, GWL_STYLE);
			SetWindowLong(hwnd, GWL_STYLE, value & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);
			// SWP_FRAMECHANGED makes the frame pick up the changed styles, while the other flags
			// keep size, position and z-order.
			_ = SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOZORDER | SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e) {
			// Escape runs the cancel handler and is marked handled before the base call, so it
			// does not reach controls inside the dialog.
			if (e.Key == Key.Escape) {
				btnCancel_Click(this, e);
				e.Handled = true;
			}

			base.OnPreviewKeyDown(e);
		}

		#endregion

		#region Buttons

		public virtual void btnOk_Click(object sender, RoutedEventArgs e) {
			DialogResult = true;
		}

		public virtual void btnCancel_Click(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}

		#endregion

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

		#endregion

		public ModalDialogBase(Window owner) {
			Owner = owner;
			Background = SystemColors.ControlBrush;
			ShowInTaskbar = false;
			ResizeMode = ResizeMode.CanResizeWithGrip;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}

		#region Innterop

		const int GWL_STYLE = -16;
		const int GWL_EXSTYLE = -20;
		const int WS_MAXIMIZEBOX = 0x10000;
		const int WS_MINIMIZEBOX = 0x20000;
		const int WS_EX_DLGMODALFRAME = 0x01;
		const int SWP_NOSIZE = 0x0001;
		const int SWP_NOMOVE = 0x0002;
		const int SWP_NOZORDER = 0x0004;
		const int SWP_FRAMECHANGED = 0x0020;
		const int SWP_SHOWWINDOW = 0x0040;
		const string User32 = "user32.dll";

		[DllImport(User32)]
		static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport(User32)]
		static extern int SetWindowLong(IntPtr window, int index, int value);

		[DllImport(User32)]
		static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
		#endregion
	}
}
