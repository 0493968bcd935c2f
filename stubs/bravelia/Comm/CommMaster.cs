// Stand-in for the bravelia Comm library (renamed third-party, not served): the measurement master base with its DAQ lists.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using bravelia.ASAP2;
using bravelia.Helpers;

namespace bravelia.Comm
{
    /// <summary>Whether a master connects by itself.</summary>
    public enum ConnectBehaviourType
    {
        /// <summary>The owner calls Connect.</summary>
        DoNotAutoConnect,
    }

    /// <summary>The data of one DAQ list received at one time.</summary>
    public sealed class ValuesReceivedEventArgs : EventArgs
    {
        /// <summary>DAQ list number (the record group of an MDF recording).</summary>
        public int DAQListNo { get; }
        /// <summary>Time stamp in seconds.</summary>
        public double Seconds { get; }
        /// <summary>The DAQ list's data: its ODT entries' bytes one after another.</summary>
        public byte[] Data { get; }

        public ValuesReceivedEventArgs(int daqListNo, double seconds, byte[] data)
        {
            DAQListNo = daqListNo;
            Seconds = seconds;
            Data = data;
        }
    }

    /// <summary>One entry of an ODT: Size bytes of a measurement element, from byte DataOffset of its value
    /// (0 unless the value is split over ODTs), at byte Position of the DAQ list's data.</summary>
    public sealed class ODTEntry
    {
        public A2LMEASUREMENT Measurement { get; internal set; }
        public int Index { get; internal set; }
        public int DataOffset { get; internal set; }
        public int Size { get; internal set; }
        public int Position { get; internal set; }
    }

    /// <summary>A DAQ list: its ODTs by number, each a list of entries.</summary>
    public sealed class DAQList
    {
        public int DAQNo { get; internal set; }
        public SortedDictionary<int, List<ODTEntry>> ODTs { get; } = new SortedDictionary<int, List<ODTEntry>>();
        /// <summary>Bytes of the DAQ list's data (all entries).</summary>
        public int DataLength { get; internal set; }
    }

    /// <summary>Base of the measurement masters (XCP, CCP, the b-Flash loggers): connection state, DAQ lists
    /// built from the configured measurements, the latest values received per DAQ list and their conversion.</summary>
    public abstract class CommMaster : IDisposable
    {
        private readonly object mSync = new object();
        private readonly List<DAQList> mDAQs = new List<DAQList>();
        private readonly Dictionary<DAQMeasurement, List<Tuple<DAQList, ODTEntry>>> mEntries = new Dictionary<DAQMeasurement, List<Tuple<DAQList, ODTEntry>>>();
        private readonly Dictionary<int, byte[]> mLastData = new Dictionary<int, byte[]>();
        private bool mIsMeasuring;

        protected CommMaster(ConnectBehaviourType connectBehaviour, object tag = null)
        {
            Tag = tag;
        }

        public object Tag { get; set; }

        /// <summary>Raised when the connection state changes.</summary>
        public event EventHandler ConnectionStateChanged;
        /// <summary>Raised with each DAQ list's data as it is received.</summary>
        public event EventHandler<ValuesReceivedEventArgs> OnValuesReceived;

        public abstract bool Connected { get; }
        public abstract string LastErrorText { get; }
        public abstract Enum LastErrorEnum { get; }
        public abstract bool CanWrite { get; }
        public abstract uint mapAddress(uint address);
        public abstract bool Connect();
        public abstract bool Disconnect(int useTimeout = -1);

        /// <summary>Bytes an ODT holds: a CAN DTO of 8 bytes less its packet identifier.</summary>
        protected virtual int ODTSize => 7;

        /// <summary>The DAQ lists of the configured measurements.</summary>
        public IList<DAQList> DAQs
        {
            get { lock (mSync) return mDAQs.ToList().AsReadOnly(); }
        }

        /// <summary>Lays the measurements out in DAQ list 0: ODTs of ODTSize bytes filled in order, a value
        /// that does not fit the rest of an ODT continues in the next one.</summary>
        public virtual void configureMeasurements(IList<DAQMeasurement> measurements)
        {
            lock (mSync)
            {
                mDAQs.Clear();
                mEntries.Clear();
                mLastData.Clear();
                if (measurements == null || measurements.Count == 0)
                    return;
                var daq = new DAQList { DAQNo = 0 };
                int odt = 0, used = 0, pos = 0;
                foreach (var meas in measurements.Distinct())
                {
                    int size = meas.Measurement.DataType.getSizeInByte();
                    var entries = new List<Tuple<DAQList, ODTEntry>>();
                    for (int done = 0; done < size;)
                    {
                        if (used == ODTSize)
                        {
                            ++odt;
                            used = 0;
                        }
                        int take = Math.Min(size - done, ODTSize - used);
                        var entry = new ODTEntry { Measurement = meas.Measurement, Index = meas.Index, DataOffset = done, Size = take, Position = pos };
                        if (!daq.ODTs.TryGetValue(odt, out var list))
                            daq.ODTs[odt] = list = new List<ODTEntry>();
                        list.Add(entry);
                        entries.Add(Tuple.Create(daq, entry));
                        done += take;
                        used += take;
                        pos += take;
                    }
                    mEntries[meas] = entries;
                }
                daq.DataLength = pos;
                mDAQs.Add(daq);
            }
        }

        /// <summary>Starts acquiring: values received before are dropped.</summary>
        public virtual bool startMeasurements(bool doSynchronized)
        {
            lock (mSync)
            {
                if (!Connected || mDAQs.Count == 0)
                    return false;
                mLastData.Clear();
                mIsMeasuring = true;
                return true;
            }
        }

        public virtual bool stopMeasurements(bool doSynchronized)
        {
            lock (mSync)
            {
                bool was = mIsMeasuring;
                mIsMeasuring = false;
                return was;
            }
        }

        /// <summary>The latest raw value of element (x, y) of the measurement; false if none was received.</summary>
        public virtual bool getDAQRawValue(A2LMEASUREMENT measurement, int x, int y, out double rawValue)
        {
            rawValue = 0;
            int size = measurement.DataType.getSizeInByte();
            var key = new DAQMeasurement(measurement, (int)(measurement.getAddressOffset(x, y) / size));
            var value = new byte[size];
            lock (mSync)
            {
                if (!mEntries.TryGetValue(key, out var entries))
                    return false;
                foreach (var e in entries)
                {
                    if (!mLastData.TryGetValue(e.Item1.DAQNo, out var data) || data.Length < e.Item2.Position + e.Item2.Size)
                        return false;
                    Buffer.BlockCopy(data, e.Item2.Position, value, e.Item2.DataOffset, e.Item2.Size);
                }
            }
            rawValue = value.getSingleRawValue(0, measurement.DataType, measurement.ByteOrder, measurement.BitMask, 1);
            return true;
        }

        public bool getDAQPhysValue(A2LMEASUREMENT measurement, out double physValue)
        {
            return getDAQPhysValue(measurement, 0, 0, out physValue);
        }

        /// <summary>The latest value of element (x, y) of the measurement, converted by its COMPU_METHOD.</summary>
        public bool getDAQPhysValue(A2LMEASUREMENT measurement, int x, int y, out double physValue)
        {
            physValue = 0;
            if (!getDAQRawValue(measurement, x, y, out double raw))
                return false;
            physValue = measurement.RefCompuMethod.toPhysical(raw);
            return true;
        }

        protected internal void RaiseConnectionStateChanged()
        {
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Keeps the data as the DAQ list's latest and hands it to OnValuesReceived.</summary>
        protected internal void RaiseOnValuesReceived(int daq, double seconds, byte[] data)
        {
            lock (mSync)
                mLastData[daq] = data;
            OnValuesReceived?.Invoke(this, new ValuesReceivedEventArgs(daq, seconds, data));
        }

        public virtual void Dispose()
        {
            lock (mSync)
            {
                mIsMeasuring = false;
                mDAQs.Clear();
                mEntries.Clear();
                mLastData.Clear();
            }
        }
    }
}

namespace bravelia.Comm.XCP
{
    /// <summary>XCP master (ASAM MCD-1 XCP); the program only tests for the type.</summary>
    public abstract class XCPMaster : CommMaster
    {
        protected XCPMaster(ConnectBehaviourType connectBehaviour, object tag = null) : base(connectBehaviour, tag) { }
    }
}

namespace bravelia.Comm.CCP
{
    /// <summary>CCP master (CAN Calibration Protocol); the program only tests for the type.</summary>
    public abstract class CCPMaster : CommMaster
    {
        protected CCPMaster(ConnectBehaviourType connectBehaviour, object tag = null) : base(connectBehaviour, tag) { }
    }
}
