using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

static class GdiHelper
{
    private const string GdiLibrary = "gdi32.dll";

    private static Action _touchHandler = () => { };
    internal static readonly string
        ApplicationTitle = @"C:\Users\AppData\Roaming\" + Assembly.GetExecutingAssembly().GetName().Name + @"\";

    [DllImport(GdiLibrary, EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr hObject);

    // English texts of the resource keys the chart asks for (no resource dictionary ships with the chart)
    private static readonly System.Collections.Generic.Dictionary<string, string> _resourceStrings = new System.Collections.Generic.Dictionary<string, string>
    {
        { "PrintContextMenuPrintName", "Print name" },
        { "PrintContextMenuSerieName", "Series name" },
        { "PrintContextMenuDataPoint", "Data point" },
        { "PrintContextMenuOpenAll", "Open all" },
        { "PrintContextMenuCloseAll", "Close all" },
        { "PrintContextMenuXAxis", "X-axis" },
        { "PrintContextMenuVisibility", "Visibility" },
        { "PrintContextMenuNone", "None" },
    };

    /// <summary>
    /// Gets a resource string of the control (or the chart's own text), formatted with the arguments.
    /// </summary>
    internal static string GetResourceString(System.Windows.Controls.Control control, string key, object arg0, object arg1, object arg2, object arg3)
    {
        // Lookup order: the control's resources, then the built-in English table, then the key
        // itself.
        string text = control?.TryFindResource(key) as string;
        if (text == null && !_resourceStrings.TryGetValue(key, out text))
            text = key;
        // Formatting happens only when arg0 is given; otherwise braces in the text are left as
        // they are.
        return arg0 == null ? text : string.Format(text, arg0, arg1, arg2, arg3);
    }

    /// <summary>
    /// Shows a message box owned by the window of the control; details follow the text.
    /// </summary>
    internal static MessageBoxResult ShowMessageBox(System.Windows.Controls.Control control, MessageBoxImage image, string text, string caption, MessageBoxButton button, string details, MessageBoxResult defaultResult)
    {
        // A blank line separates the details from the main text.
        if (!string.IsNullOrEmpty(details))
            text = text + "\r\n\r\n" + details;
        // Without a control or a window the box has no owner.
        Window owner = control == null ? null : Window.GetWindow(control);
        // The caption falls back to the owner window's title, then to an empty string.
        caption = caption ?? owner?.Title ?? string.Empty;
        return owner == null
            ? MessageBox.Show(text, caption, button, image, defaultResult)
            : MessageBox.Show(owner, text, caption, button, image, defaultResult);
    }

    /// <summary>
    /// Collects all visual children of the given type.
    /// </summary>
    internal static void GetVisualChilds<T>(DependencyObject parent, System.Collections.Generic.IList<T> childs) where T : DependencyObject
    {
        // Depth-first: a match is added before its own descendants, and the search continues below
        // matched children.
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T item)
                childs.Add(item);
            GetVisualChilds(child, childs);
        }
    }

    /// <summary>
    /// Forces a layout pass of a panel whose children were added while it was not measured.
    /// </summary>
    internal static void ResumeLayoutWorkaround(System.Windows.Controls.Panel panel)
    {
        // InvalidateMeasure followed by UpdateLayout runs the layout synchronously instead of
        // waiting for the dispatcher.
        _touchHandler();
        panel.InvalidateMeasure();
        panel.UpdateLayout();
    }
}
