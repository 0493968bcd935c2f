// Stand-in for the bravelia MDF library (renamed third-party, not served): writes ASAM MDF 3.30 / 4.10 measurement files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using bravelia.ASAP2;
using bravelia.Helpers;

namespace bravelia.MDF
{
    /// <summary>File version written: MDF3 = ASAM MDF 3.30 (.mdf), MDF4 = ASAM MDF 4.10 (.mf4).</summary>
    public enum MDFType
    {
        MDF3,
        MDF4,
    }

    /// <summary>Collects channel groups (one record layout each, keyed by the DAQ list / record group number),
    /// their channels and time-stamped records, and writes them as one MDF file. Each group becomes a data group
    /// with a master channel "time" (seconds, double) before the record's data bytes.</summary>
    public sealed class MDFWriter : IDisposable
    {
        private sealed class Channel
        {
            public string Name, Unit, Description;
            public double Min, Max;
            public DATA_TYPE DataType;
            public bool BigEndian;
            public int Offset;
            public ulong BitMask = ulong.MaxValue;
            /// <summary>phys = Factor * raw + Offset0 when Table is null; else table raw → phys.</summary>
            public double Offset0, Factor = 1;
            public double[] Table;
            public bool Interpolate;
            public bool HasConversion => Table != null || Offset0 != 0 || Factor != 1;
        }

        private sealed class Group
        {
            public string Comment;
            public readonly List<Channel> Channels = new List<Channel>();
            public int RecordSize;
            public readonly MemoryStream Records = new MemoryStream();
            public uint Count;
        }

        private readonly SortedDictionary<int, Group> mGroups = new SortedDictionary<int, Group>();
        private readonly DateTime mStart = DateTime.UtcNow;

        public MDFWriter(MDFType type = MDFType.MDF4)
        {
            Type = type;
        }

        public MDFType Type { get; }

        private Group get(int grp)
        {
            if (!mGroups.TryGetValue(grp, out var g))
                mGroups[grp] = g = new Group();
            return g;
        }

        /// <summary>A new, empty channel group; returns its number (one past the highest in use).</summary>
        public int createChannelGroup(string comment)
        {
            int grp = mGroups.Count == 0 ? 0 : mGroups.Keys.Max() + 1;
            get(grp).Comment = comment;
            return grp;
        }

        /// <summary>Appends a channel (raw values, no conversion) after the group's last one.</summary>
        public void addMeasurement(int grp, string name, string unit, double min, double max, DATA_TYPE dataType, BYTEORDER_TYPE byteOrder, string description)
        {
            var g = get(grp);
            add(g, new Channel { Name = name, Unit = unit, Description = description, Min = min, Max = max, DataType = dataType, BigEndian = byteOrder == BYTEORDER_TYPE.MSB_FIRST }, g.RecordSize);
        }

        public void addMeasurements(int grp, List<DAQMeasurement> measurements)
        {
            addMeasurements(grp, measurements, 0, null);
        }

        /// <summary>Measurement elements laid out one after another from byte dataOffset of the group's data entries,
        /// each with its A2L limits, unit and conversion.</summary>
        public void addMeasurements(int grp, List<DAQMeasurement> measurements, int dataOffset, string comment)
        {
            var g = get(grp);
            if (comment != null)
                g.Comment = comment;
            foreach (var m in measurements)
            {
                var ch = fromA2L(m.Measurement);
                ch.Name = m.ToString();                      // an array's element: Name[index]
                add(g, ch, dataOffset);
                dataOffset += m.Measurement.DataType.getSizeInByte();
            }
        }

        public void addMeasurements(int grp, List<A2LMEASUREMENT> measurements, int dataOffset, string comment)
        {
            addMeasurements(grp, measurements.Select(m => new DAQMeasurement(m, 0)).ToList(), dataOffset, comment);
        }

        /// <summary>Adds a record: the time stamp and the group's data bytes (cut or zero-filled to its record size).</summary>
        public void addDataEntry(int grp, double seconds, byte[] data)
        {
            if (!mGroups.TryGetValue(grp, out var g))
                return;
            var rec = new byte[8 + g.RecordSize];
            BitConverter.GetBytes(seconds).CopyTo(rec, 0);
            Buffer.BlockCopy(data, 0, rec, 8, Math.Min(data.Length, g.RecordSize));
            // a BIT_MASK measurement is recorded as its masked value, read as the A2L codec and the gauges read it
            foreach (var ch in g.Channels.Where(c => c.BitMask != ulong.MaxValue))
            {
                var bo = ch.BigEndian ? BYTEORDER_TYPE.MSB_FIRST : BYTEORDER_TYPE.MSB_LAST;
                Extensions.getSingleRawValueBuffer(rec.getSingleRawValue(8 + ch.Offset, ch.DataType, bo, ch.BitMask), ch.DataType, bo).CopyTo(rec, 8 + ch.Offset);
            }
            g.Records.Write(rec, 0, rec.Length);
            ++g.Count;
        }

        /// <summary>Writes the file; groups without channels are left out.</summary>
        public bool save(string path)
        {
            var groups = mGroups.Values.Where(g => g.Channels.Count > 0).ToList();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                if (Type == MDFType.MDF3)
                    writeMDF3(w, groups);
                else
                    writeMDF4(w, groups);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (var g in mGroups.Values)
                g.Records.Dispose();
            mGroups.Clear();
        }

        private static void add(Group g, Channel ch, int offset)
        {
            // BITFIELD values are stored in 8 bytes (DATA_TYPE sizes)
            ch.Offset = offset;
            g.Channels.Add(ch);
            g.RecordSize = Math.Max(g.RecordSize, offset + ch.DataType.getSizeInByte());
        }

        /// <summary>A channel of an A2L measurement; its conversion is written when it is linear (LINEAR, or a RAT_FUNC /
        /// FORM that gives a straight line) or a numeric table, any other conversion leaves raw values.</summary>
        private static Channel fromA2L(A2LMEASUREMENT m)
        {
            var ch = new Channel
            {
                Name = m.Name, Unit = m.Unit, Description = m.Description, Min = m.LowerLimit, Max = m.UpperLimit,
                DataType = m.DataType, BigEndian = m.ByteOrder == BYTEORDER_TYPE.MSB_FIRST, BitMask = m.BitMask,
            };
            var cm = m.RefCompuMethod;
            switch (cm.ConversionType)
            {
                case CONVERSION_TYPE.LINEAR:
                case CONVERSION_TYPE.RAT_FUNC:
                case CONVERSION_TYPE.FORM:
                    double p0 = cm.toPhysical(0), p1 = cm.toPhysical(1) - p0, p1000 = cm.toPhysical(1000);
                    if (!double.IsNaN(p0 + p1) && !double.IsInfinity(p0 + p1) && Math.Abs(p1000 - (p0 + 1000 * p1)) <= 1e-9 * Math.Max(1, Math.Abs(p1000)))
                    {
                        ch.Offset0 = p0;
                        ch.Factor = p1;
                    }
                    break;
                case CONVERSION_TYPE.TAB_INTP:
                case CONVERSION_TYPE.TAB_NOINTP:
                    if (cm.RefCompuTab is A2LCOMPU_TAB tab && tab.Values.Count > 0)
                    {
                        ch.Table = tab.Values.SelectMany(kv => new[] { (double)kv.Key, kv.Value }).ToArray();
                        ch.Interpolate = cm.ConversionType == CONVERSION_TYPE.TAB_INTP;
                    }
                    break;
            }
            return ch;
        }

        private static bool isFloat(DATA_TYPE dt) => dt == DATA_TYPE.FLOAT32_IEEE || dt == DATA_TYPE.FLOAT64_IEEE;

        private static bool isSigned(DATA_TYPE dt) => dt == DATA_TYPE.SBYTE || dt == DATA_TYPE.SWORD || dt == DATA_TYPE.SLONG || dt == DATA_TYPE.A_INT64;

        private static byte[] fixedStr(string s, int len)
        {
            var b = new byte[len];
            if (s != null)
            {
                var t = Encoding.Latin1.GetBytes(s);
                Array.Copy(t, b, Math.Min(t.Length, len - 1));
            }
            return b;
        }

        private static void patch(BinaryWriter w, long at, long link, bool is64)
        {
            long end = w.BaseStream.Position;
            w.BaseStream.Position = at;
            if (is64)
                w.Write(link);
            else
                w.Write((uint)link);
            w.BaseStream.Position = end;
        }

        #region MDF 3.30

        private void writeMDF3(BinaryWriter w, List<Group> groups)
        {
            // IDBLOCK: little endian, IEEE floats, version 330
            w.Write(fixedStr("MDF     ", 9), 0, 8);
            w.Write(fixedStr("3.30    ", 9), 0, 8);
            w.Write(fixedStr("welsaLix", 9), 0, 8);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((ushort)330);
            w.Write((ushort)0);
            w.Write(new byte[28]);
            w.Write((ushort)0);
            w.Write((ushort)0);

            // HDBLOCK
            var local = mStart.ToLocalTime();
            w.Write(Encoding.ASCII.GetBytes("HD"));
            w.Write((ushort)208);
            w.Write(0u);
            w.Write(0u);
            w.Write(0u);
            w.Write((ushort)groups.Count);
            w.Write(fixedStr(local.ToString("dd:MM:yyyy"), 11), 0, 10);
            w.Write(fixedStr(local.ToString("HH:mm:ss"), 9), 0, 8);
            w.Write(fixedStr(Environment.UserName, 32));
            w.Write(new byte[64]);
            w.Write(fixedStr("welsaLix recording", 32));
            w.Write((ulong)(mStart - DateTime.UnixEpoch).Ticks * 100);
            w.Write((short)(local - mStart).TotalHours);
            w.Write((ushort)0);
            w.Write(fixedStr("Local PC Reference Time", 32));

            long nextDG = 68;
            foreach (var g in groups)
            {
                long dg = w.BaseStream.Position;
                patch(w, nextDG, dg, false);
                nextDG = dg + 4;
                w.Write(Encoding.ASCII.GetBytes("DG"));
                w.Write((ushort)28);
                w.Write(new byte[16]);          // next DG, first CG, TR, data
                w.Write((ushort)1);
                w.Write((ushort)0);
                w.Write(0u);

                long cg = w.BaseStream.Position;
                patch(w, dg + 8, cg, false);
                w.Write(Encoding.ASCII.GetBytes("CG"));
                w.Write((ushort)30);
                w.Write(new byte[12]);          // next CG, first CN, comment
                w.Write((ushort)0);
                w.Write((ushort)(g.Channels.Count + 1));
                w.Write((ushort)(8 + g.RecordSize));
                w.Write(g.Count);
                w.Write(0u);
                if (!string.IsNullOrEmpty(g.Comment))
                    patch(w, cg + 12, writeTX3(w, g.Comment), false);

                long nextCN = cg + 8;
                var time = new Channel { Name = "time", Unit = "s", DataType = DATA_TYPE.FLOAT64_IEEE, Offset = -8, Min = 1, Max = 0 };
                foreach (var ch in new[] { time }.Concat(g.Channels))
                {
                    long cc = writeCC3(w, ch);
                    long longName = ch.Name != null && ch.Name.Length > 31 ? writeTX3(w, ch.Name) : 0;
                    long cn = w.BaseStream.Position;
                    patch(w, nextCN, cn, false);
                    nextCN = cn + 4;
                    int pos = 8 + ch.Offset;
                    bool big = ch.BigEndian;
                    w.Write(Encoding.ASCII.GetBytes("CN"));
                    w.Write((ushort)228);
                    w.Write(0u);
                    w.Write((uint)cc);
                    w.Write(0u);
                    w.Write(0u);
                    w.Write(0u);
                    w.Write((ushort)(ch == time ? 1 : 0));
                    w.Write(fixedStr(ch.Name, 32));
                    w.Write(fixedStr(ch.Description, 128));
                    w.Write((ushort)(pos < 8192 ? pos * 8 : 0));
                    w.Write((ushort)ch.DataType.getSizeInBit());
                    w.Write((ushort)(ch.DataType == DATA_TYPE.FLOAT64_IEEE ? (big ? 12 : 16) : isFloat(ch.DataType) ? (big ? 11 : 15) : isSigned(ch.DataType) ? (big ? 10 : 14) : (big ? 9 : 13)));
                    w.Write((ushort)0);
                    w.Write(0.0);
                    w.Write(0.0);
                    w.Write(0.0);
                    w.Write((uint)longName);
                    w.Write(0u);
                    w.Write((ushort)(pos < 8192 ? 0 : pos));
                }

                patch(w, dg + 16, w.BaseStream.Position, false);
                g.Records.WriteTo(w.BaseStream);
            }
        }

        private static long writeTX3(BinaryWriter w, string text)
        {
            long at = w.BaseStream.Position;
            var b = Encoding.Latin1.GetBytes(text);
            w.Write(Encoding.ASCII.GetBytes("TX"));
            w.Write((ushort)(4 + b.Length + 1));
            w.Write(b);
            w.Write((byte)0);
            return at;
        }

        /// <summary>CCBLOCK: 1:1 (65535), linear (0: phys = P2 * raw + P1) or table with / without interpolation (1 / 2);
        /// the physical range is the channel's limits.</summary>
        private static long writeCC3(BinaryWriter w, Channel ch)
        {
            long at = w.BaseStream.Position;
            double[] p = ch.Table ?? (ch.HasConversion ? new[] { ch.Offset0, ch.Factor } : new double[0]);
            bool range = ch.Min <= ch.Max;
            w.Write(Encoding.ASCII.GetBytes("CC"));
            w.Write((ushort)(46 + 8 * p.Length));
            w.Write((ushort)(range ? 1 : 0));
            w.Write(range ? ch.Min : 0.0);
            w.Write(range ? ch.Max : 0.0);
            w.Write(fixedStr(ch.Unit, 20));
            w.Write((ushort)(ch.Table != null ? (ch.Interpolate ? 1 : 2) : ch.HasConversion ? 0 : 65535));
            w.Write((ushort)(ch.Table != null ? p.Length / 2 : p.Length));
            foreach (var v in p)
                w.Write(v);
            return at;
        }

        #endregion MDF 3.30

        #region MDF 4.10

        private void writeMDF4(BinaryWriter w, List<Group> groups)
        {
            // IDBLOCK
            w.Write(fixedStr("MDF     ", 9), 0, 8);
            w.Write(fixedStr("4.10    ", 9), 0, 8);
            w.Write(fixedStr("welsaLix", 9), 0, 8);
            w.Write(new byte[4]);
            w.Write((ushort)410);
            w.Write(new byte[34]);

            // HDBLOCK at 64: links dg, fh, ch, at, ev, md_comment; start time UTC
            long hd = header4(w, "##HD", 104, 6);
            long start = (mStart - DateTime.UnixEpoch).Ticks * 100;
            w.Write(start);
            w.Write((short)0);
            w.Write((short)0);
            w.Write(new byte[4]);
            w.Write(0.0);
            w.Write(0.0);

            // FHBLOCK (file history) with its XML comment
            long fh = header4(w, "##FH", 56, 2);
            w.Write(start);
            w.Write(new byte[8]);
            patch(w, hd + 32, fh, true);
            patch(w, fh + 32, writeText4(w, "##MD", "<FHcomment xmlns=\"http://www.asam.net/mdf/v4\"><TX>created</TX><tool_id>welsaLix</tool_id><tool_vendor>welsaLix</tool_vendor><tool_version>1.0</tool_version></FHcomment>"), true);

            long nextDG = hd + 24;
            foreach (var g in groups)
            {
                long dg = header4(w, "##DG", 64, 4);
                w.Write(new byte[8]);
                patch(w, nextDG, dg, true);
                nextDG = dg + 24;

                long cg = header4(w, "##CG", 104, 6);
                w.Write(0UL);
                w.Write((ulong)g.Count);
                w.Write((ushort)0);
                w.Write((ushort)0);
                w.Write(new byte[4]);
                w.Write((uint)(8 + g.RecordSize));
                w.Write(0u);
                patch(w, dg + 32, cg, true);
                if (!string.IsNullOrEmpty(g.Comment))
                    patch(w, cg + 64, writeText4(w, "##TX", g.Comment), true);

                long nextCN = cg + 32;
                var time = new Channel { Name = "time", Unit = "s", DataType = DATA_TYPE.FLOAT64_IEEE, Offset = -8, Min = 1, Max = 0 };
                foreach (var ch in new[] { time }.Concat(g.Channels))
                {
                    bool big = ch.BigEndian;
                    long cn = header4(w, "##CN", 160, 8);
                    w.Write((byte)(ch == time ? 2 : 0));
                    w.Write((byte)(ch == time ? 1 : 0));
                    w.Write((byte)(isFloat(ch.DataType) ? (big ? 5 : 4) : isSigned(ch.DataType) ? (big ? 3 : 2) : (big ? 1 : 0)));
                    w.Write((byte)0);
                    w.Write((uint)(8 + ch.Offset));
                    w.Write((uint)ch.DataType.getSizeInBit());
                    bool limits = ch.Min <= ch.Max;
                    w.Write(limits ? 0x10u : 0u);
                    w.Write(0u);
                    w.Write(new byte[4]);
                    w.Write(0.0);
                    w.Write(0.0);
                    w.Write(limits ? ch.Min : 0.0);
                    w.Write(limits ? ch.Max : 0.0);
                    w.Write(0.0);
                    w.Write(0.0);
                    patch(w, nextCN, cn, true);
                    nextCN = cn + 24;
                    patch(w, cn + 40, writeText4(w, "##TX", ch.Name ?? string.Empty), true);
                    if (ch.HasConversion)
                        patch(w, cn + 56, writeCC4(w, ch), true);
                    if (!string.IsNullOrEmpty(ch.Unit))
                        patch(w, cn + 72, writeText4(w, "##TX", ch.Unit), true);
                    if (!string.IsNullOrEmpty(ch.Description))
                        patch(w, cn + 80, writeText4(w, "##TX", ch.Description), true);
                }

                long dt = header4(w, "##DT", 24 + g.Records.Length, 0);
                g.Records.WriteTo(w.BaseStream);
                align8(w);
                patch(w, dg + 40, dt, true);
            }
        }

        /// <summary>Block header at the next 8-byte boundary, links zeroed; returns the block's position.</summary>
        private static long header4(BinaryWriter w, string id, long length, int links)
        {
            align8(w);
            long at = w.BaseStream.Position;
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(0u);
            w.Write((ulong)length);
            w.Write((ulong)links);
            w.Write(new byte[8 * links]);
            return at;
        }

        private static void align8(BinaryWriter w)
        {
            while (w.BaseStream.Position % 8 != 0)
                w.Write((byte)0);
        }

        private static long writeText4(BinaryWriter w, string id, string text)
        {
            var b = Encoding.UTF8.GetBytes(text);
            long at = header4(w, id, (24 + b.Length + 1 + 7) & ~7, 0);
            w.Write(b);
            w.Write((byte)0);
            align8(w);
            return at;
        }

        /// <summary>CCBLOCK: linear (1: phys = P2 * raw + P1) or value to value table with / without interpolation (4 / 5).</summary>
        private static long writeCC4(BinaryWriter w, Channel ch)
        {
            double[] p = ch.Table ?? new[] { ch.Offset0, ch.Factor };
            long at = header4(w, "##CC", 24 + 32 + 24 + 8 * p.Length, 4);
            w.Write((byte)(ch.Table != null ? (ch.Interpolate ? 4 : 5) : 1));
            w.Write((byte)0);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((ushort)p.Length);
            w.Write(0.0);
            w.Write(0.0);
            foreach (var v in p)
                w.Write(v);
            return at;
        }

        #endregion MDF 4.10
    }
}
