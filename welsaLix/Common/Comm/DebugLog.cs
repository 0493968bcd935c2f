// Debug log of the b-Flash loggers (welsaLix.Common.Comm), declared nowhere in the first commit: the raw bytes last
// received per measurement element, filled by the measurement loop once per cycle (MeasDataStoreBase.FillDebugLog).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using bravelia.ASAP2;

namespace welsaLix.Common.Comm
{
    public sealed class DebugLog
    {
        private readonly object sync = new object();
        private readonly Dictionary<DAQMeasurement, byte[]> entries = new Dictionary<DAQMeasurement, byte[]>();
        private readonly List<DAQMeasurement> order = new List<DAQMeasurement>();

        /// <summary>Cycles logged so far (a cycle starts again with its first element).</summary>
        public int Cycles { get; private set; }

        /// <summary>Keeps the element's bytes (null: nothing received yet).</summary>
        public void Add(DAQMeasurement measurement, byte[] data)
        {
            lock (sync)
            {
                if (order.Count > 0 && order[0].Equals(measurement))
                    ++Cycles;
                if (!entries.ContainsKey(measurement))
                    order.Add(measurement);
                entries[measurement] = data == null ? null : (byte[])data.Clone();
            }
        }

        /// <summary>The bytes last logged for the element, null if none.</summary>
        public byte[] Get(DAQMeasurement measurement)
        {
            lock (sync)
                return entries.TryGetValue(measurement, out var data) ? data : null;
        }

        public void Clear()
        {
            lock (sync)
            {
                entries.Clear();
                order.Clear();
                Cycles = 0;
            }
        }

        /// <summary>One line per element: name, bytes in hex ("---" if none).</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            lock (sync)
            {
                foreach (var meas in order)
                {
                    var data = entries[meas];
                    sb.Append(meas).Append('\t').AppendLine(data == null ? "---" : BitConverter.ToString(data).Replace('-', ' '));
                }
            }
            return sb.ToString();
        }
    }
}
