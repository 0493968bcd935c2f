// The emulator's data (part 011): the work and reference memory images of an A2L project and the host
// the value editors report their changes to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;

namespace welsaLix.Emulator
{
    /// <summary>What the value editors write to: told when the work data changed.</summary>
    internal abstract class CharacteristicHost
    {
        /// <summary>True once the work data differs from what was loaded or last saved.</summary>
        public bool IsModified { get; private set; }

        /// <summary>Raised when an editor changed the work data.</summary>
        public event EventHandler DataModified;

        /// <summary>Raised after a single value was written: the host sends the work data on (to the emulator).</summary>
        public event EventHandler MainCallback;

        internal void SetDataIsModified()
        {
            IsModified = true;
            DataModified?.Invoke(this, EventArgs.Empty);
        }

        internal void SendMainCallback()
        {
            SetDataIsModified();
            MainCallback?.Invoke(this, EventArgs.Empty);
        }

        internal void ClearModified() => IsModified = false;
    }

    /// <summary>Kept in A2LPROJECT.Tag: the images the project's values are read from and written to.</summary>
    internal sealed class ProjectTag
    {
        public ProjectTag(MemoryImage workData, MemoryImage refData)
        {
            WorkData = workData;
            RefData = refData;
        }

        /// <summary>The edited data.</summary>
        public MemoryImage WorkData { get; internal set; }

        /// <summary>The data changes are shown against (and reverted to).</summary>
        public MemoryImage RefData { get; internal set; }

        /// <summary>The connected measurement master (operating points), null when not connected.</summary>
        public CommMaster Master { get; internal set; }
    }

    /// <summary>An A2L project with its work and reference images.</summary>
    internal sealed class EmulatorMemoryData : CharacteristicHost
    {
        public EmulatorMemoryData(A2LPROJECT project, MemoryImage workData, MemoryImage refData)
        {
            Project = project;
            Tag = new ProjectTag(workData, refData ?? workData);
            project.Tag = Tag;
        }

        public A2LPROJECT Project { get; }

        public ProjectTag Tag { get; }

        /// <summary>Measures over the master the editors' axis inputs (their operating points).</summary>
        internal void StartMeasuring(CommMaster master, IEnumerable<A2LMEASUREMENT> inputs)
        {
            Tag.Master = master;
            var measurements = inputs.Select(m => new DAQMeasurement(m, 0)).Distinct().ToList();
            master.configureMeasurements(measurements.ToList());      // a master may take the elements out of the list it is given
            if (measurements.Count > 0)
                master.startMeasurements(false);
        }

        /// <summary>Start address of a binary file: the lowest MEMORY_SEGMENT address of the project (0 without segments).</summary>
        public static uint GetImageBase(A2LPROJECT project)
        {
            var segs = project.getNodeList<A2LMEMORY_SEGMENT>(true);
            return segs.Count == 0 ? 0u : segs.Min(s => s.Address);
        }

        /// <summary>Reads a binary file as memory image starting at the project's image base.</summary>
        public static MemoryImage LoadImage(A2LPROJECT project, string file)
        {
            return new MemoryImage(GetImageBase(project), File.ReadAllBytes(file));
        }

        /// <summary>Writes the work image back to a binary file of the same layout.</summary>
        public void SaveWorkData(string file, int length)
        {
            File.WriteAllBytes(file, Tag.WorkData.Read(GetImageBase(Project), length));
            ClearModified();
        }
    }

    /// <summary>An emulator session: the A2L, the data files and the open editors.</summary>
    public sealed class EmulatorProject
    {
        /// <summary>An open editor: the characteristic it shows and its layout.</summary>
        public sealed class View
        {
            public string A2LRef { get; set; }
            public bool Is3DViewHidden { get; set; }
            public double SplitterPos { get; set; }
        }

        public string A2LFile { get; set; }
        public string WorkDataFile { get; set; }
        public string RefDataFile { get; set; }
        public List<View> Views { get; set; } = new List<View>();

        public static EmulatorProject Load(string file)
        {
            using (var s = File.OpenRead(file))
                return (EmulatorProject)new XmlSerializer(typeof(EmulatorProject)).Deserialize(s);
        }

        public void Save(string file)
        {
            using (var s = File.Create(file))
                new XmlSerializer(typeof(EmulatorProject)).Serialize(s, this);
        }
    }
}
