/*
 * Declares private kernel32 imports that load a native library and resolve an exported function
 * address by name.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeMethods
{
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
    private static extern IntPtr GetProcAddress(IntPtr module, string procName);
}
