// Stands in for bravelia.Comm.FrameQueue<T> (the library's bus trace queue writing the CSV log), written from its callers in 001.
using System;
using System.IO;
using System.Text;

namespace bravelia.Comm
{
    public abstract class FrameQueue<T> where T : Frame
    {
        readonly object mLock = new object();
        StreamWriter mWriter;
        string mLogFolder = Path.GetTempPath();

        public abstract string LogFileName { get; }

        public abstract string LogFileCSVHeader { get; }

        /// <summary>Folder the CSV log (LogFileName) is written to</summary>
        public string LogFolder
        {
            get { return mLogFolder; }
            set { lock (mLock) { closeLog(); mLogFolder = value; } }
        }

        public string LogFilePath
        {
            get { return Path.Combine(mLogFolder, LogFileName); }
        }

        /// <summary>Appends the frame (of bus busId) to the CSV log, the header first on a new log</summary>
        protected void addFrame(T frame, ushort busId)
        {
            string line = frame.toCSV();
            lock (mLock)
            {
                if (mWriter == null)
                {
                    Directory.CreateDirectory(mLogFolder);
                    bool isNew = !File.Exists(LogFilePath) || new FileInfo(LogFilePath).Length == 0;
                    mWriter = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                    mWriter.AutoFlush = true;
                    if (isNew)
                        mWriter.WriteLine(LogFileCSVHeader);
                }
                mWriter.WriteLine(line);
            }
        }

        /// <summary>Drops the queued frames and starts a new log file</summary>
        public virtual void clear()
        {
            lock (mLock)
            {
                closeLog();
                if (File.Exists(LogFilePath))
                    File.Delete(LogFilePath);
            }
        }

        void closeLog()
        {
            if (mWriter != null)
            {
                mWriter.Dispose();
                mWriter = null;
            }
        }
    }
}
