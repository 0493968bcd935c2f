/*
 * Collects characters written to it in an EncryptedPayloadWriter and, on Flush, appends that
 * buffer's string form as one line to a log file named from the configured file plus a time-based
 * suffix. GetLogFile picks that file before each append. If the append would push an existing file
 * past the size limit, it renames the file with a second time-based suffix. It runs PurgeLogs
 * after such a rename and whenever the target does not exist yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal class LogFileWriter : TextWriter
{
    private const string DefaultFileName = "sdk.log";
    private const int MaxLogFilesCount = 7;
    private const int MaxLogFileSize = 100000000; // 100 MB
    private const int MaxLogDays = 30;

    private readonly string fileName;
    private readonly int maxLogFilesCount;
    private readonly int requestedMaxLogFileSize;
    private readonly int maxLogDays;
    /// <summary>
    /// Replaced with a fresh writer after each Flush, so each batch is written exactly once.
    /// </summary>
    private EncryptedPayloadWriter Content = new EncryptedPayloadWriter();

    public LogFileWriter(string file = DefaultFileName, int maxLogFilesCount = MaxLogFilesCount, int maxLogFileSize = MaxLogFileSize, int maxLogDays = MaxLogDays)
    {
        this.fileName = Path.Combine(AppConfig.logsFolder, file);
        this.maxLogFilesCount = maxLogFilesCount;
        this.requestedMaxLogFileSize = maxLogFileSize;
        this.maxLogDays = maxLogDays;
    }

    public override void Write(char value)
    {
        Content.StreamWriter.Write(value);
    }

    public override void Flush()
    {
        string content = Content.ToString();

        string logFile = GetLogFile(content);

        StreamWriter logWriter = new StreamWriter(logFile, true);
        logWriter.WriteLine(content);
        logWriter.Flush();
        logWriter.Close();

        Content = new EncryptedPayloadWriter();
    }

    public override Encoding Encoding
    {
        get
        {
            return Encoding.Default;
        }
    }

    string GetLogFile(string content)
    {
        string logFile = Path.Combine(Path.GetDirectoryName(fileName),
            Path.GetFileNameWithoutExtension(fileName) + StringTable.Get(38951) + DateTime.Now.ToString(StringTable.Get(38949)) + Path.GetExtension(fileName));

        if (File.Exists(logFile))
        {
            FileInfo fileInfo = new FileInfo(logFile);

            // Example with the default limit: a 99,999,990-byte file plus 20 pending characters
            // gives 100,000,010, which is over the limit, so the file is moved aside.
            if (fileInfo.Length + content.Length > requestedMaxLogFileSize)
            {
                File.Move(logFile, Path.Combine(Path.GetDirectoryName(logFile),
                    Path.GetFileNameWithoutExtension(logFile) + StringTable.Get(38951) + DateTime.Now.ToString(StringTable.Get(38940)) + Path.GetExtension(logFile)));

                PurgeLogs();
            }
        }
        else
        {
            PurgeLogs();
        }

        return logFile;
    }

    void PurgeLogs()
    {
        string dir = Directory.GetCurrentDirectory();

        // A file name with no directory part makes the search run in the current directory.
        if (Path.GetDirectoryName(fileName) != "")
        {
            dir = Path.GetDirectoryName(fileName);
        }

        string searchPattern = Path.GetFileNameWithoutExtension(fileName) + StringTable.Get(38933) + Path.GetExtension(fileName);

        IEnumerable<string> files = Directory.GetFiles(dir, searchPattern).Where(f => OlderThanMaxDays(f));

        foreach (string file in files)
        {
            File.Delete(file);
        }

        DirectoryInfo d = new DirectoryInfo(dir);

        var filesTemp = d.GetFiles(searchPattern).OrderBy(file => file.CreationTime);
        // Newest first, then skipping maxLogFilesCount - 1 keeps six files at the default of 7,
        // leaving room for the file about to be written; a count of 0 skips none and deletes every
        // match.
        IEnumerable<FileInfo> filesToDelete = filesTemp.Reverse().Skip(maxLogFilesCount - 1);

        foreach (FileInfo fileInfo in filesToDelete)
        {
            File.Delete(fileInfo.FullName);
        }
    }

    /// <summary>
    /// At the default of 30 days, a file is old if its creation time is before now minus 30 days.
    /// </summary>
    private bool OlderThanMaxDays(string file) => new FileInfo(file).CreationTime < DateTime.Now.AddDays(-maxLogDays);
}
