/// <summary>
/// Buffers written characters in memory and, on each Flush, appends them as one line to a log file
/// in AppPaths.logsFolder whose name carries the current time. Before writing, GetLogFilePath moves
/// the file aside under a second time-stamped name when it would grow past maxFileSize, and it
/// calls CleanUpOldFiles when it moves a file or finds none. CleanUpOldFiles deletes matching files
/// older than retentionDays, then keeps only the newest maxFiles - 1 by creation time. Nothing
/// reaches disk until Flush runs.
/// </summary>
internal class LogFileWriter : System.IO.TextWriter
{
    private const string DefaultFileName = "sdk.log";
    private const int DefaultMaxFiles = 7;
    private const int DefaultMaxFileSize = 100000000;
    private const int DefaultRetentionDays = 30;
    private string filePath;
    private int maxFiles;
    private int maxFileSize;
    private int retentionDays;

    private CryptoPayloadWriter buffer = new CryptoPayloadWriter();

    /// <summary>
    /// fileName is joined to the logs folder, and its base name and extension later shape every
    /// rotated and searched name.
    /// </summary>
    public LogFileWriter(string fileName = "sdk.log", int maxFiles = 7, int maxFileSize = 100000000, int retentionDays = 30)
    {
        filePath = System.IO.Path.Combine(AppPaths.logsFolder, fileName);
        this.maxFiles = maxFiles;
        this.maxFileSize = maxFileSize;
        this.retentionDays = retentionDays;
    }

    public override void Write(char value)
    {
        buffer.StreamWriter.Write(value);
    }

    public override void Flush()
    {
        string content = buffer.ToString();
        string path = GetLogFilePath(content);
        System.IO.StreamWriter writer = new System.IO.StreamWriter(path, true);
        // Append mode keeps the earlier text, and WriteLine ends each flushed chunk with a line
        // break.
        writer.WriteLine(content);
        writer.Flush();
        writer.Close();
        // A fresh buffer keeps the next Flush from writing this text again.
        buffer = new CryptoPayloadWriter();
    }

    public override System.Text.Encoding Encoding
    {
        get
        {
            return System.Text.Encoding.Default;
        }
    }

    private string GetLogFilePath(string content)
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), System.IO.Path.GetFileNameWithoutExtension(filePath) + StringTable.Get(39013) + System.DateTime.Now.ToString(StringTable.Get(39015)) + System.IO.Path.GetExtension(filePath));
        if (System.IO.File.Exists(path))
        {
            System.IO.FileInfo info = new System.IO.FileInfo(path);
            // Adds the character count of the pending text to the file's current length, so
            // 99,999,990 + 20 > 100,000,000 triggers a move.
            if (info.Length + content.Length > maxFileSize)
            {
                System.IO.File.Move(path, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path) + StringTable.Get(39013) + System.DateTime.Now.ToString(StringTable.Get(39022)) + System.IO.Path.GetExtension(path)));
                // After the move the returned path is free, so the StreamWriter in Flush creates a
                // new file there.
                CleanUpOldFiles();
            }
        }
        else
        {
            CleanUpOldFiles();
        }
        return path;
    }

    private void CleanUpOldFiles()
    {
        string directory = System.IO.Directory.GetCurrentDirectory();

        // A filePath with no directory part falls back to the current directory.
        if (System.IO.Path.GetDirectoryName(filePath) != "")
        {
            directory = System.IO.Path.GetDirectoryName(filePath);
        }

        string pattern = System.IO.Path.GetFileNameWithoutExtension(filePath) + StringTable.Get(39031) + System.IO.Path.GetExtension(filePath);

        System.Collections.Generic.IEnumerable<string> expiredFiles = System.Linq.Enumerable.Where(System.IO.Directory.GetFiles(directory, pattern), IsExpired);
        foreach (string expiredFile in expiredFiles)
        {
            System.IO.File.Delete(expiredFile);
        }

        System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(directory);
        // Newest files come first, so with maxFiles 7 and 10 matches the 6 newest stay and 4 are
        // deleted.
        System.Collections.Generic.IEnumerable<System.IO.FileInfo> surplusFiles = System.Linq.Enumerable.Skip(System.Linq.Enumerable.Reverse(
            System.Linq.Enumerable.OrderBy(directoryInfo.GetFiles(pattern), file => file.CreationTime)), maxFiles - 1);

        foreach (System.IO.FileInfo surplusFile in surplusFiles)
        {
            System.IO.File.Delete(surplusFile.FullName);
        }
    }

    /// <summary>
    /// With retentionDays 30, a file created more than 30 days ago counts as expired.
    /// </summary>
    private bool IsExpired(string path) => new System.IO.FileInfo(path).CreationTime < System.DateTime.Now.AddDays(-retentionDays);
}
