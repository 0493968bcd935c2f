using System;
using System.IO;
using System.Windows.Documents;

namespace welsaLix
{
    /// <summary>Shows the change log that ships with the program (ChangeLog.txt next to it).</summary>
    public static class ChangeLogDisplay
    {
        public static string ChangeLogPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "ChangeLog.txt");

        public static void Show(TextRange range)
        {
            range.Text = File.Exists(ChangeLogPath) ? File.ReadAllText(ChangeLogPath) : string.Empty;
        }
    }
}
