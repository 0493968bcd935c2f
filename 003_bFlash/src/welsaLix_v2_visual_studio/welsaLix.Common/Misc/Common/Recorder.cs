/*
 * Records values received from a communication master into an MDF writer, and adds a synthetic
 * event counter channel that is written at save time. Recording first sets up the writer according
 * to the master's concrete type. It then forwards each ValuesReceived event to the writer and
 * tracks the first and last timestamps. Events counted in VirtualCounterChannel stay in memory
 * until Save. Save pads each virtual channel with samples at the start and end times, writes it
 * through VirtualChannels.WriteTo as its own channel group, saves the file and releases the
 * writer, after which incoming values are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using bravelia.Helpers;
using bravelia.MDF;
using bravelia.ASAP2;
using bravelia.Comm;
using bravelia.Comm.XCP;
using bravelia.Comm.CCP;
using welsaLix.Common.Comm;

namespace welsaLix.Common
{
    public sealed class Recording : IDisposable
    {
        private const string CounterChannelName = "__EVENT_COUNTER__";
        private const string CounterChannelDescription = "WelsaLix Event counter";
        /// <summary>
        /// Stays NaN until the first received values arrive; that first timestamp becomes the start
        /// sample of every virtual channel.
        /// </summary>
        private double _start = double.NaN;
        private readonly VirtualChannels _virtualChannels = new VirtualChannels();

        public MDFWriter Recorder { get; private set; }
        private VirtualChannels VirtualChannels
        {
            get { return _virtualChannels; }
        }
        public double LastRecorded { get; private set; } = double.NaN;

        public Recording(CommMaster master, MDFWriter recorder)
        {
            Recorder = recorder;
            // XCP and CCP masters get their measurements built here from their DAQ lists, while
            // the log-by masters configure the writer themselves; any other master type leaves the
            // writer unconfigured.
            if (master is XCPMaster || master is CCPMaster)
                CreateOldMeasurements(master, recorder);
            else if (master is LogByAdrMaster)
                (master as LogByAdrMaster).ConfigureRecorder(recorder);
            else if (master is LogByIdMaster)
                (master as LogByIdMaster).ConfigureRecorder(recorder);
            else if (master is LogByPatchMaster)
                (master as LogByPatchMaster).ConfigureRecorder(recorder);

            // The counter holds its events in memory and only reaches the writer in Save, in a
            // channel group of its own.
            VirtualChannels.Add(new VirtualCounterChannel(CounterChannelName, CounterChannelDescription));
        }

        /// <summary>
        /// Yields null if no channel carries the counter name or that channel is not a counter.
        /// </summary>
        public VirtualCounterChannel Counter => VirtualChannels.Channels.FirstOrDefault(e => e.Name == CounterChannelName) as VirtualCounterChannel;

        public void OnValuesReceived(object sender, ValuesReceivedEventArgs e)
        {
            if (Recorder == null)
                return;
            // Only the first event sets the start, so later events move LastRecorded alone.
            if (double.IsNaN(_start))
                _start = e.Seconds;
            LastRecorded = e.Seconds;
            Recorder.addDataEntry(e.DAQListNo, e.Seconds, e.Data);
        }

        private void CreateOldMeasurements(CommMaster m, MDFWriter recorder)
        {
            var iList = new List<DAQMeasurement>();
            foreach (var daq in m.DAQs)
            {
                iList.Clear();
                foreach (var odtList in daq.ODTs.Values)
                {
                    foreach (var odt in odtList)
                    {
                        // Only ODT entries with a zero or negative DataOffset become measurements,
                        // each tagged with its ODT index; a DAQ with no such entries is not
                        // registered at all.
                        if (odt.DataOffset <= 0)
                            iList.Add(new DAQMeasurement(odt.Measurement, odt.Index));
                    }
                }
                if (iList.Count > 0)
                    recorder.addMeasurements(daq.DAQNo, iList);
            }
        }

        public string Save(string fileName)
        {
            string err = null;
            // Returns null on success, the exception message on failure, or an empty string when
            // the writer's save reports false.
            try
            {
                foreach (var channel in VirtualChannels.Channels)
                    channel.AddStartAndEnd(_start, LastRecorded);
                VirtualChannels.WriteTo(Recorder);
                if (!Recorder.save(fileName))
                    return string.Empty;
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            Recorder?.Dispose();
            Recorder = null;
            return err;
        }

        public void Dispose()
        {
            Recorder?.Dispose();
            Recorder = null;
        }
    }

    public abstract class VirtualChannel
    {
        public readonly string Name;
        public readonly string Unit;
        public readonly string Description;
        public readonly DATA_TYPE DataType;
        public readonly IList<Tuple<double, object>> Data = new List<Tuple<double, object>>();
        /// <summary>
        /// Both start at the opposite extremes so the first real value replaces them; for the
        /// counter, OnEvent raises Max and AddStartAndEnd sets Min to zero.
        /// </summary>
        public double Min { get; protected internal set; } = double.MaxValue;
        public double Max { get; protected internal set; } = double.MinValue;

        public VirtualChannel(string name, DATA_TYPE dt, string unit = null, string description = null)
        {
            Name = name;
            DataType = dt;
            Unit = unit;
            Description = description;
        }

        public abstract void AddStartAndEnd(double startTs, double endTs);
        public abstract bool OnEvent(double timestamp);
        public abstract IList<Tuple<double, byte[]>> GetRawData();
        public abstract string CurrentValue { get; }
        public void Clear()
        {
            Data.Clear();
        }
    }

    public sealed class VirtualCounterChannel: VirtualChannel
    {
        private double _lastEvent;

        public VirtualCounterChannel(string name, string description = null) :
            base(name, DATA_TYPE.ULONG, null, description)
        {
        }

        public override void AddStartAndEnd(double startTs, double endTs)
        {
            if (Data.Count == 0)
                return;
            // Example: events at 2.0 and 3.5, start 1.0 and end 5.0 give the samples (1.0,0),
            // (2.0,1), (3.5,2), (5.0,2). A channel with no events gets no padding and is later
            // skipped by WriteTo.
            Min = 0;
            Data.Insert(0, new Tuple<double, object>(startTs, 0U));
            // Repeats the last count so the value holds steady until the end of the recording.
            Data.Add(new Tuple<double, object>(endTs, Data[Data.Count - 1].Item2));
        }

        public override bool OnEvent(double timestamp)
        {
            // Rejects events that are not later than the last accepted one, so counts rise
            // strictly with time. Because _lastEvent starts at zero, a timestamp of zero or below
            // is never counted.
            if (timestamp <= _lastEvent)
                return false;
            _lastEvent = timestamp;
            // Every stored value must be a boxed uint for this cast to work, which is why
            // AddStartAndEnd inserts 0U.
            uint val = Data.Count > 0 ? (uint)Data[Data.Count - 1].Item2 : 0;
            Data.Add(new Tuple<double, object>(timestamp, ++val));
            Max = Math.Max(Max, val);
            return true;
        }

        public override IList<Tuple<double, byte[]>> GetRawData()
        {
            var list = new List<Tuple<double, byte[]>>();
            foreach (var entry in Data)
                list.Add(new Tuple<double, byte[]>(entry.Item1, BitConverter.GetBytes((uint)entry.Item2)));
            return list;
        }

        public override string CurrentValue => Data.Count == 0 ? string.Empty : Data.Last().Item2.ToString();
    }

    public sealed class VirtualChannels
    {
        private readonly IList<VirtualChannel> _channels = new List<VirtualChannel>();
        public IList<VirtualChannel> Channels
        {
            get { return _channels; }
        }

        public void Add(VirtualChannel channel)
        {
            Channels.Add(channel);
        }

        public void Clear()
        {
            Channels.Clear();
        }

        public void WriteTo(MDFWriter mRecorder)
        {
            if (Channels.Count < 1)
                return;
            foreach (var ch in Channels)
            {
                // Channels without samples are skipped so no empty group is created; every other
                // channel gets a new group named after it.
                if (ch.Data.Count == 0)
                    continue;
                int grp = mRecorder.createChannelGroup(null);
                mRecorder.addMeasurement(grp, ch.Name, ch.Unit, ch.Min, ch.Max, ch.DataType, BYTEORDER_TYPE.BYTEORDER_LITTLE_ENDIAN, ch.Description);
                var data = ch.GetRawData();
                if (data.Count > 0)
                {
                    foreach (var entry in data)
                        mRecorder.addDataEntry(grp, entry.Item1, entry.Item2);
                    // Clearing after writing means a repeated WriteTo writes only samples added
                    // since.
                    ch.Clear();
                }
            }
        }
    }
}
