/*
 * Finds local log files by the calendar days in their names, reports them to the server, then
 * uploads each one. load first collects matching paths for every day from one date to another,
 * then posts their names with the range to Logfiles/Loaded. After that it sends each file's text
 * as a multipart part to Logfile through the authorized client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using braviLin.Client.Sdk.Logging;

internal class LogFile
{
    public string filepath;

    public string filename { get { return Path.GetFileName(filepath); } }
    /// <summary>
    /// Reads the whole file again on every access. Returns null when the file no longer exists.
    /// </summary>
    private string content
    {
        get
        {
            if (File.Exists(filepath))
            {
                return File.ReadAllText(filepath);
            }
            else return null;
        }
    }
    /// <summary>
    /// Returns -1 when the file does not exist.
    /// </summary>
    private long size
    {
        get
        {
            if (File.Exists(filepath))
            {
                var fi = new FileInfo(filepath);
                return fi.Length;
            }
            else return -1;
        }
    }

    internal LogFile(string path)
    {
        filepath = path;
    }

    private UploadedLogfile upload()
    {
        return ApiClient.authHttp.PostMultipartJson<UploadedLogfile>("Logfile", new MultipartFile[] { new MultipartFile("file", filename, content) });
    }

    /// <summary>
    /// The name list is posted before any upload. Server replies from both steps are discarded, and
    /// only the local list is returned.
    /// </summary>
    public static LogFile[] load(DateTime from, DateTime? to = null)
    {
        var ret = LogFile.load_paths(from, to);

        LogFile.loaded(from, to ?? from, ret);

        foreach (LogFile uplgf in ret)
        {
            uplgf.upload();
        }

        return ret;
    }

    /// <summary>
    /// Only the date part counts, so a range that crosses midnight twice scans three days. Each day
    /// matches any .txt whose name contains its 8-digit yyyyMMdd stamp. If to is before from, the
    /// loop never runs and the result is empty.
    /// </summary>
    public static LogFile[] load_paths(DateTime from, DateTime? to = null)
    {
        var ret = new List<LogFile>();

        DateTime f = from;
        DateTime t = to ?? from;
        for (DateTime dt = f.Date; dt <= t.Date; dt = dt.AddDays(1))
        {
            var files = Directory.GetFiles(AppConfig.logsFolder, "*" + dt.ToString("yyyyMMdd") + "*.txt");
            foreach (string file in files)
            {
                ret.Add(new LogFile(file));
            }
        }

        return ret.ToArray();
    }
    /// <summary>
    /// Unlike the file search, the range sent here keeps the full time down to seconds.
    /// </summary>
    private static string loaded(DateTime from, DateTime to, LogFile[] uplgfs)
    {
        List<string> filenames = new List<string>();
        foreach (LogFile uplgf in uplgfs)
        {
            filenames.Add(uplgf.filename);
        }
        return ApiClient.authHttp.PostJson("Logfiles" + "/Loaded", new LogRange<string, string, string[]>(from.ToString("yyyy-MM-dd-HH-mm-ss"), to.ToString("yyyy-MM-dd-HH-mm-ss"), filenames.ToArray()));
    }
}
