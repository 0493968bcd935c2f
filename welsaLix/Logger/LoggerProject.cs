// The project the logger has open (welsaLix.Logger), declared nowhere in the first commit: the measurement description
// (.a2l) it logs from and its ProjectStore (sheets, groups, gauges, alarms), kept in a file through XmlFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using bravelia.ASAP2;
using bravelia.Comm;
using bravelia.MDF;
using welsaLix.Common;
using welsaLix.Common.Comm;

namespace welsaLix.Logger
{
    public sealed class LoggerProject
    {
        /// <summary>Extension of a project saved where none was chosen (next to its .a2l).</summary>
        public const string Extension = ".blp";

        /// <summary>What a file dropped on the logger is.</summary>
        public enum FileKind { Unknown, A2L, Project }

        private HashSet<DAQMeasurement> configured = new HashSet<DAQMeasurement>();
        private HashSet<DAQMeasurement> gauged = new HashSet<DAQMeasurement>();
        private Recording recording;

        private LoggerProject(A2LData a2l, ProjectStore store, string fileName)
        {
            A2L = a2l;
            Store = store;
            FileName = fileName;
            // the elements the gauges show are the ones to log
            foreach (var gauge in store.Sheets.SelectMany(s => s.Groups).SelectMany(g => g.Gauges))
            {
                if (gauge.A2LRef != null && a2l.Project.MeasDict.TryGetValue(gauge.A2LRef, out A2LMEASUREMENT measurement))
                    a2l.MeasureDict.Add(new DAQMeasurement(measurement, gauge.Index));
            }
            a2l.OnlineCtrl = new A2LData.OnlineControl(a2l, new welsaLixCAN(null));
        }

        public A2LData A2L { get; }
        public ProjectStore Store { get; }

        /// <summary>The file the project was opened from or last saved to, null for a new project.</summary>
        public string FileName { get; private set; }

        /// <summary>A new project on the description: one empty sheet.</summary>
        public static LoggerProject New(string a2lPath)
        {
            a2lPath = Path.GetFullPath(a2lPath);
            var store = new ProjectStore { A2LFile = a2lPath };
            store.Sheets.Add(new ProjectStore.MSheet { Name = "Sheet 1" });
            return new LoggerProject(A2LData.Load(a2lPath), store, null);
        }

        /// <summary>Reopens a saved project, on the given description or else the one it names (looked for next to the
        /// project if it has moved).</summary>
        public static LoggerProject Open(string path, string a2lPath = null)
        {
            path = Path.GetFullPath(path);
            var store = ProjectStore.Load(path);
            if (a2lPath != null)
                store.A2LFile = Path.GetFullPath(a2lPath);
            if (string.IsNullOrEmpty(store.A2LFile))
                throw new InvalidDataException("The project " + path + " names no description (.a2l)");
            if (!File.Exists(store.A2LFile))
            {
                string moved = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(store.A2LFile));
                if (File.Exists(moved))
                    store.A2LFile = moved;
            }
            return new LoggerProject(A2LData.Load(store.A2LFile), store, path);
        }

        /// <summary>Saves the project to the path, or where it was opened / last saved, or else next to its .a2l.</summary>
        public void Save(string path = null)
        {
            path = Path.GetFullPath(path ?? FileName ?? Path.ChangeExtension(Store.A2LFile, Extension));
            Store.Save(path);
            FileName = path;
        }

        /// <summary>An .a2l by its extension, a project by its XML root (the ProjectStore's), else unknown.</summary>
        public static FileKind GetFileKind(string path)
        {
            if (!File.Exists(path))
                return FileKind.Unknown;
            if (string.Equals(Path.GetExtension(path), ".a2l", StringComparison.OrdinalIgnoreCase))
                return FileKind.A2L;
            string root = ((XmlRootAttribute)Attribute.GetCustomAttribute(typeof(ProjectStore), typeof(XmlRootAttribute))).ElementName;
            try
            {
                using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                    return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == root ? FileKind.Project : FileKind.Unknown;
            }
            catch (XmlException)
            {
                return FileKind.Unknown;
            }
        }

        /// <summary>
        /// The project the dropped files make: a project file reopens that project (on the .a2l dropped with it, if
        /// any), else an .a2l starts a new one. message tells which files were refused or why none opened, else null.
        /// </summary>
        public static LoggerProject Open(IEnumerable<string> files, out string message)
        {
            message = null;
            var byKind = (files ?? Enumerable.Empty<string>()).ToLookup(GetFileKind);
            var refused = byKind[FileKind.Unknown].ToList();
            if (refused.Count > 0)
                message = "The logger opens a measurement description (.a2l) or a logger project only. Refused:\n" + string.Join("\n", refused);
            string a2l = byKind[FileKind.A2L].LastOrDefault();
            string project = byKind[FileKind.Project].LastOrDefault();
            try
            {
                if (project != null)
                    return Open(project, a2l);
                if (a2l != null)
                    return New(a2l);
            }
            catch (Exception ex)
            {
                message = (message == null ? "" : message + "\n\n") + "Cannot open " + (project ?? a2l) + ":\n" + ex.Message;
            }
            return null;
        }

        /// <summary>
        /// The connected master measuring the elements the gauges show (measuring again after the gauges changed),
        /// null when offline.
        /// </summary>
        public CommMaster UpdateMeasurements()
        {
            // by address no group connects while the gauges are picked: gauges to measure connect (after a disconnect, once they change)
            if (A2L.OnlineCtrl?.RequiresConnection == false && !gauged.SetEquals(A2L.MeasureDict))
            {
                gauged = new HashSet<DAQMeasurement>(A2L.MeasureDict);
                if (gauged.Count > 0)
                    A2L.OnlineCtrl.Connect();
            }
            CommMaster master = A2L.OnlineCtrl?.Master;
            if (master == null || !master.Connected)
            {
                configured.Clear();
                return null;
            }
            if (!configured.SetEquals(A2L.MeasureDict))
            {
                master.stopMeasurements(false);
                SaveRecording(master);
                configured = new HashSet<DAQMeasurement>(A2L.MeasureDict);
                master.configureMeasurements(configured.ToList());
                if (configured.Count > 0)
                {
                    recording = new Recording(master, new MDFWriter());
                    master.OnValuesReceived += recording.OnValuesReceived;
                    master.startMeasurements(false);
                }
            }
            return master;
        }

        public void Disconnect()
        {
            A2L.OnlineCtrl?.Master?.stopMeasurements(false);
            SaveRecording(A2L.OnlineCtrl?.Master);
            A2L.OnlineCtrl?.Disconnect();
            configured.Clear();
        }

        /// <summary>The file the last measuring was recorded to (MDF 4, the Viewer opens it), null if none.</summary>
        public string LastRecordingFile { get; private set; }

        /// <summary>Saves what was recorded since the measuring started, next to the project, named by its time.</summary>
        private void SaveRecording(CommMaster master)
        {
            if (recording == null)
                return;
            if (master != null)
                master.OnValuesReceived -= recording.OnValuesReceived;
            string path = Path.ChangeExtension(FileName ?? Store.A2LFile, null) + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".mf4";
            if (!double.IsNaN(recording.LastRecorded) && recording.Save(path) == null)
                LastRecordingFile = path;
            recording.Dispose();
            recording = null;
        }
    }
}
