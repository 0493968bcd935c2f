/*
 * Shared WPF helpers written as extension methods: pack URIs, flushing pending dispatcher work,
 * visual tree searches, localized message boxes, number parsing, GDI bitmap and color conversion,
 * DataGrid cell positions, and file dialogs that remember the last path in application settings.
 * ShowMessageBox takes its details label from GetResourceStr. GetFormatedBitmapSource goes through
 * GetBitmapSource, which frees the GDI handle it is given.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;

namespace welsaLix.Common {
	public static class ExtensionMethods {

		const string AllFilesFilter = "All files (*.*)|*.*";
		const string Gdi32 = "gdi32.dll";

		#region GetResourceUri

		/// <summary>
		/// Returns the URI path for a resource.
		/// USE this.GetType().Assembly;
		/// </summary>
		public static string GetResourceUri(this Assembly assembly, string resource) => "pack://application:,,,/" + assembly.GetName().Name + ";component/" + resource;

		#endregion

		#region Refresh

		/// <summary>
		/// Neue Ansicht rendern
		/// </summary>
		/// <param name="uiElement"></param>
		public static void Refresh(this UIElement uiElement) {
			// Invoke blocks until the dispatcher reaches this empty delegate at Render priority,
			// so layout and rendering already queued at that priority or above run first and the
			// element shows its current state.
			uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, _emptyDelegate);
		}

		/// <summary>
		/// BackupGround processing
		/// </summary>
		public static void DoEvents() {
			// Background priority is below input and rendering, so pending input, layout and
			// render work all run before this call returns.
			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, _emptyDelegate);
		}

		static Action _emptyDelegate = delegate () { };

		#endregion

		#region FindChild

		/// <summary>
		/// First visual Child only
		/// ExtensionMethods.FindChild
		/// </summary>
		public static T FindChild<T>(this DependencyObject parent) where T : DependencyObject {
			//https://social.msdn.microsoft.com/Forums/de-DE/184ca2e3-cc0b-4e86-95f3-10ed77c49644/getdescendants-in-vb?forum=wpfde

			int count = VisualTreeHelper.GetChildrenCount(parent);
			T child = default;
			// Depth-first: each child is tested before its own subtree is searched, so the first
			// match in child order wins, and null is returned when the subtree holds none.
			for (int i = 0; i < count; ++i) {
				var obj = VisualTreeHelper.GetChild(parent, i);
				child = obj as T;
				if (child != null)
					break;

				child = FindChild<T>(obj);
				if (child != null)
					break;
			}

			return child;
		}

		/// <summary>
		/// All visual children of the given type
		/// ExtensionMethods.FindChilds
		/// </summary>
		public static void FindChilds<T>(this DependencyObject parent, IList<T> childs) where T : DependencyObject {
			//https://stackoverflow.com/questions/974598/find-all-controls-in-wpf-window-by-type

			int count = VisualTreeHelper.GetChildrenCount(parent);

			// Matches are appended to the caller's list, which is not cleared. The search also
			// continues into a matching element, so nested matches are collected too.
			for (int i = 0; i < count; ++i) {
				var obj = VisualTreeHelper.GetChild(parent, i);
				if (obj is T)
					childs.Add((T)obj);

				FindChilds<T>(obj, childs);
			}
		}

		/// <summary>
		/// Gets a parent visual control
		/// </summary>
		public static T GetParent<T>(this DependencyObject child) where T : DependencyObject {
			//https://social.msdn.microsoft.com/Forums/de-DE/184ca2e3-cc0b-4e86-95f3-10ed77c49644/getdescendants-in-vb?forum=wpfde

			var parentObject = VisualTreeHelper.GetParent(child);

			// The search starts at the parent, so child itself is never returned even if it is a
			// T. Null at the root ends the walk.
			if (parentObject is T t) return t;

			// We've reached the end of the tree
			if (parentObject == null) return default(T);

			// check the parent
			return GetParent<T>(parentObject);
		}

		/// <summary>
		/// Checks if a DependencyObject is a parent of Child.
		/// Param parent can be null, then it returns always false
		/// </summary>
		public static bool IsParent(this DependencyObject child, DependencyObject parent) {
			if (parent == null) return false;

			if (child == parent) return true;

			DependencyObject tmpParent = child;
			while (VisualTreeHelper.GetParent(tmpParent) is DependencyObject dependencyObject) {
				if (parent == dependencyObject)
					return true;

				tmpParent = dependencyObject;
			}

			return false;
		}

		#endregion

		#region ShowMessageBox

		/// <summary>
		/// Shows a messagebox and return given result
		/// </summary>
		public static MessageBoxResult ShowMessageBox(this Control control, MessageBoxImage img, string text, string caption = null, MessageBoxButton btn = MessageBoxButton.OK, string details = null, MessageBoxResult defaultResult = MessageBoxResult.None) {
			// Clears any override cursor, such as a wait cursor, so the normal pointer shows over
			// the message box.
			Mouse.OverrideCursor = null;

			string txt = text;

			// For example, text "Failed" with details "file missing" becomes "Failed", a blank
			// line, the _Details label with a colon, and then "file missing".
			if (details != null)
				txt = text + "\r\n\r\n" + control.GetResourceStr("_Details") + ":\r\n" + details;

			if (caption == null)
				caption = Application.Current.MainWindow.Title;

			return Xceed.Wpf.Toolkit.MessageBox.Show(Window.GetWindow(control), txt, caption, btn, img, defaultResult);
		}

		#endregion

		#region ParseToDouble

		/// <summary>
		/// Parses a string to a double. Returns false if it failed.
		/// String must use decimal separator '.', e.g "-6.7E-05"
		/// </summary>
		public static bool ParseToDouble(this string text, out double result) {
			// Commas become dots first, so "1,5" and "1.5" both give 1.5. "1,000.5" becomes
			// "1.000.5" and fails, and null text fails with result 0.
			return double.TryParse(text?.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
		}

		#endregion

		#region GetResourceStr

		/// <summary>
		/// Get a formated string resource
		/// </summary>
		public static string GetResourceStr(this Control control, string resource, object arg0 = null, object arg1 = null, object arg2 = null, object arg3 = null) {
			try {
				var str = (string)control.FindResource(resource);
				// Only the leading run of non-null arguments is used. With arg0 "a", arg1 null and
				// arg2 "c", only arg0 is formatted in.
				if (arg3 != null && arg2 != null && arg1 != null && arg0 != null)
					return string.Format(str, arg0, arg1, arg2, arg3);

				if (arg2 != null && arg1 != null && arg0 != null)
					return string.Format(str, arg0, arg1, arg2);

				if (arg1 != null && arg0 != null)
					return string.Format(str, arg0, arg1);

				if (arg0 != null)
					return string.Format(str, arg0);

				return str;
			} catch {
				// A missing resource, a non-string resource or a bad format string all end here
				// and yield a visible marker instead of throwing.
				return "KEY # " + resource + " # NOT_FOUND";
			}
		}

		#endregion

		#region GetFormatedBitmapSource

		/// <summary>
		/// Convert to is no alpha pixel format because it crash with alpha channel.
		/// Bitmap.GetHbitmap says: There is no GDI alpha channel support.
		/// https://stackoverflow.com/questions/4113003/bitmap-gethbitmap-throws-argumentexception-there-is-no-gdi-alpha-channel-support
		/// </summary>
		/// <param name="hBitmap"></param>
		/// <returns></returns>
		public static FormatConvertedBitmap GetFormatedBitmapSource(this IntPtr hBitmap) {
			var formattedBitmapSource = new FormatConvertedBitmap();
			formattedBitmapSource.BeginInit();
			formattedBitmapSource.Source = GetBitmapSource(hBitmap);
			// Rgb24 has no alpha channel, so transparency in the source is dropped.
			formattedBitmapSource.DestinationFormat = PixelFormats.Rgb24;
			formattedBitmapSource.EndInit();

			return formattedBitmapSource;
		}

		/// <summary>
		/// Takes ownership of hBitmap. The finally block deletes the GDI object on every path,
		/// including a zero handle or a failed conversion, so callers must not use it afterwards.
		/// </summary>
		static BitmapSource GetBitmapSource(IntPtr hBitmap) {
			try {
				if (hBitmap != IntPtr.Zero) {
					return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
						hBitmap,
						IntPtr.Zero,
						Int32Rect.Empty,
						BitmapSizeOptions.FromEmptyOptions());
				}
			} catch (System.ComponentModel.Win32Exception) {
				return null;
			} finally {
				DeleteObject(hBitmap);
				System.GC.Collect();
			}
			return null;
		}

		[DllImport(Gdi32)]
		static extern bool DeleteObject(IntPtr o);

		#endregion

		#region GetColRow

		/// <summary>
		/// https://stackoverflow.com/questions/3416900/how-to-get-selected-cell-index-in-a-silverlight-datagrid
		/// </summary>
		public static void GetColRow(this DataGridCellInfo cellInfo, out int colIdx, out int rowIdx) {
			// DisplayIndex is the column's current on-screen position, which changes when columns
			// are reordered. -1 means no column.
			colIdx = cellInfo.Column?.DisplayIndex ?? -1;
			var rowView = cellInfo.Item as DataRowView;
			// The row index is the row's position in the underlying DataTable, not in the possibly
			// sorted view. It is -1 when the item is not a DataRowView.
			rowIdx = rowView?.DataView.Table.Rows.IndexOf(rowView.Row) ?? -1;
		}

		#endregion

		#region FromArgb | ToInt | ColorFromInt

		/// <summary>
		/// Sample color.FromArgb()
		/// </summary>
		public static Color FromArgb(this Color color, byte alpha = 255) => Color.FromArgb(alpha, color.R, color.G, color.B);

		/// <summary>
		/// Convert Color to int
		/// </summary>
		/// <param name="color"></param>
		/// <returns></returns>
		public static Int32 ToInt(this Color color) {
			//https://stackoverflow.com/questions/1011119/getting-pixel-data-from-a-wpf-drawing
			//Convert Color to int
			var colorBytes = new byte[] { color.A, color.R, color.G, color.B };
			// Bytes go in A, R, G, B order, so on a little-endian machine A is the low byte. For
			// example, A=255, R=1, G=2, B=3 gives 0x030201FF, and ColorFromInt reads it back the
			// same way.
			var colorInt = BitConverter.ToInt32(colorBytes, 0);

			return colorInt;
		}

		public static Color ColorFromInt(this int value) {
			var bytes = BitConverter.GetBytes(value);
			return Color.FromArgb(bytes[0], bytes[1], bytes[2], bytes[3]);
		}

		#endregion

		#region ExecuteFileDialog

		/// <summary>
		/// https://stackoverflow.com/questions/8051745/how-to-properly-set-initial-directory-and-filename-for-openfiledialog
		/// </summary>
		public static bool? ExecuteFileDialog(this Control ctrl, FileDialog fileDlg, string title, ApplicationSettingsBase settings = null, string lastFilePropName = null, string filter = "", int filterIdx = 0, string defaultExt = null) {
			fileDlg.Title = title;
			fileDlg.Filter = filter;
			fileDlg.DefaultExt = defaultExt;
			fileDlg.InitialDirectory = null;
			fileDlg.FileName = null;

			if (fileDlg is OpenFileDialog) {
				// Open dialogs always get an all-files entry at the end, e.g. "Text|*.txt" becomes
				// "Text|*.txt|All files (*.*)|*.*". Save dialogs keep the given filter.
				fileDlg.Filter += string.IsNullOrEmpty(fileDlg.Filter) ? "All files (*.*)|*.*" : "|All files (*.*)|*.*";
			}

			fileDlg.FilterIndex = filterIdx;

			string defaultFile = (settings != null && !string.IsNullOrEmpty(lastFilePropName)) ? (string)settings[lastFilePropName] : null;
			if (!string.IsNullOrEmpty(defaultFile)) {
				fileDlg.InitialDirectory = null;
				fileDlg.FileName = null;
				if (fileDlg is OpenFileDialog) {
					if (File.Exists(defaultFile)) {
						fileDlg.InitialDirectory = Path.GetDirectoryName(defaultFile);
						fileDlg.FileName = Path.GetFileName(defaultFile);
					}
				} else if (fileDlg is SaveFileDialog) {
					// A save dialog reuses the remembered folder if it exists, and proposes the
					// old file name only if that file is still there.
					if (Directory.Exists(Path.GetDirectoryName(defaultFile))) {
						fileDlg.InitialDirectory = Path.GetDirectoryName(defaultFile);
						if (File.Exists(defaultFile))
							fileDlg.FileName = Path.GetFileName(defaultFile);
					}
				}
			}

			bool? saveFile = fileDlg.ShowDialog(Window.GetWindow(ctrl));

			// Only a confirmed dialog updates the remembered path. The settings are not saved
			// here.
			if (saveFile == true && settings != null && !string.IsNullOrEmpty(lastFilePropName))
				settings[lastFilePropName] = fileDlg.FileName;

			return saveFile;
		}

		#endregion

	}
}
