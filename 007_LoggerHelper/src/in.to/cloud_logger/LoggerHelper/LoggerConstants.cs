/*
 * Holds the app folder, logger folder and database file names, plus a shared, mutable static
 * string Lookup dictionary.
 */
using System.Collections.Generic;

internal partial class LoggerConstants
{
    private const string AppFolderName = "welsaLix";
    private const string LoggerFolderName = "Logger";
    private const string DatabaseFileName = "Log.db";

    public static Dictionary<string, string> Lookup = new Dictionary<string, string>();

    public LoggerConstants()
    {
    }
}
