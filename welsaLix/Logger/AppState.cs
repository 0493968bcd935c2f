// The program's state handling the main window calls (welsaLix), declared nowhere in the first commit: files dropped
// on the logger.
using System.Windows;
using welsaLix.Logger;

namespace welsaLix
{
    public static partial class AppState
    {
        /// <summary>Opens the dropped files in the logger (LoggerProject.Open(files, …)); what it refuses is told to the owner.</summary>
        public static void LoadLoggerFiles(Window owner, LoggerCtrl loggerCtrl, string[] files)
        {
            string message;
            loggerCtrl.SaveProject();                            // a project dropped again reopens as the user left it
            LoggerProject project = LoggerProject.Open(files, out message);
            if (project != null)
                loggerCtrl.Project = project;
            if (message != null)
                MessageBox.Show(owner, message, owner?.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
