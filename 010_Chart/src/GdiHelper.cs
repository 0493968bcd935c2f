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
}
