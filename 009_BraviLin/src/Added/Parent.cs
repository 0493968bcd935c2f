using System.Windows;
using welsaLix.Tools.Server;

namespace welsaLix.Tools.Interaction
{
    /// <summary>
    /// What the tools library takes from the program that hosts it: the window that owns its message boxes,
    /// their title, the remote API address and the debug level.
    /// </summary>
    public static class Parent
    {
        public static Window DialogOwner { get; set; }

        public static string messageBoxTitle { get; } = "welsaLix";

        /// <summary>Remote API address: the one server setting (Common.ServerPath).</summary>
        public static string RemoteApiUrl => Server.Common.ServerPath;

        /// <summary>0: release; otherwise a profile reset keeps the server address.</summary>
        public static int WELSALIX_DEBUG { get; }
    }
}
