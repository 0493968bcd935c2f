using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using bravelia.ASAP2;
using bravelia.Comm;
using bravelia.Helpers;
using bravelia.MDF;
using Xunit;

namespace welsaLix.Tests.Comm
{
    public class MdfAndDaqTests
    {
        private static readonly A2LPROJECT Project = A2LParser.Parse(@"
/begin PROJECT P """"
  /begin MODULE M """"
    /begin COMPU_METHOD CM_T """" LINEAR ""%5.2"" ""degC"" COEFFS_LINEAR 0.25 -40 /end COMPU_METHOD
    /begin MEASUREMENT Temp ""coolant temperature"" UWORD CM_T 1 100 -40 200 ECU_ADDRESS 0x100 BYTE_ORDER MSB_FIRST /end MEASUREMENT
    /begin MEASUREMENT Torque """" FLOAT32_IEEE NO_COMPU_METHOD 1 100 -500 500 ECU_ADDRESS 0x104 /end MEASUREMENT
    /begin MEASUREMENT Knock """" SBYTE NO_COMPU_METHOD 1 100 -128 127 ECU_ADDRESS 0x200 MATRIX_DIM 4 1 1 /end MEASUREMENT
    /begin MEASUREMENT Status """" UWORD NO_COMPU_METHOD 1 100 0 3 ECU_ADDRESS 0x202 BIT_MASK 0x30 BYTE_ORDER MSB_FIRST /end MEASUREMENT
  /end MODULE
/end PROJECT");

        private static A2LMEASUREMENT Meas(string name) => Project.MeasDict[name];

        /// <summary>A master whose protocol hands in DAQ data as a device would.</summary>
        private sealed class TestMaster : CommMaster
        {
            public TestMaster() : base(ConnectBehaviourType.DoNotAutoConnect, null) { }
            public override bool Connected => true;
            public override string LastErrorText => string.Empty;
            public override Enum LastErrorEnum => null;
            public override bool CanWrite => false;
            public override uint mapAddress(uint address) => address;
            public override bool Connect() => true;
            public override bool Disconnect(int useTimeout = -1) => true;
            public void Receive(int daq, double sec, byte[] data) => RaiseOnValuesReceived(daq, sec, data);
        }

        [Fact]
        public void DaqValuesReceived_AreGivenBackConverted_EvenWhenSplitOverOdts()
        {
            using var master = new TestMaster();
            master.configureMeasurements(new List<DAQMeasurement>
            {
                new DAQMeasurement(Meas("Knock"), 2), new DAQMeasurement(Meas("Temp"), 0),
                new DAQMeasurement(Meas("Torque"), 0), new DAQMeasurement(Meas("Temp"), 0),
            });
            Assert.True(master.startMeasurements(false));

            // DAQ 0 layout: Knock[2] @0, Temp @1..2, Torque @3..6 fills ODT 0 (7 bytes) exactly
            var daq = master.DAQs.Single();
            Assert.Equal(new[] { 3 }, daq.ODTs.Values.Select(o => o.Count));
            Assert.False(master.getDAQPhysValue(Meas("Temp"), out _));

            ValuesReceivedEventArgs seen = null;
            master.OnValuesReceived += (s, e) => seen = e;
            var data = new byte[7];
            data[0] = 0xF6;                                   // -10
            data[1] = 0x02; data[2] = 0x30;                   // 0x0230 = 560 → 560 * 0.25 - 40 = 100 degC
            BitConverter.GetBytes(123.5f).CopyTo(data, 3);
            master.Receive(0, 1.5, data);

            Assert.Equal((0, 1.5), (seen.DAQListNo, seen.Seconds));
            Assert.True(master.getDAQPhysValue(Meas("Temp"), out double temp));
            Assert.Equal(100.0, temp);
            Assert.True(master.getDAQPhysValue(Meas("Torque"), 0, 0, out double torque));
            Assert.Equal(123.5, torque);
            Assert.True(master.getDAQPhysValue(Meas("Knock"), 2, 0, out double knock));
            Assert.Equal(-10.0, knock);
            Assert.False(master.getDAQPhysValue(Meas("Knock"), 1, 0, out _));   // element not configured

            // a value that does not fit the rest of an ODT continues in the next one
            master.configureMeasurements(new List<DAQMeasurement>
            {
                new DAQMeasurement(Meas("Torque"), 0), new DAQMeasurement(Meas("Knock"), 0), new DAQMeasurement(Meas("Knock"), 1), new DAQMeasurement(Meas("Temp"), 0),
            });
            var odts = master.DAQs.Single().ODTs;
            Assert.Equal(new[] { (0, 4), (0, 1), (0, 1), (0, 1) }, odts[0].Select(e => (e.DataOffset, e.Size)));
            Assert.Equal((1, 1), (odts[1].Single().DataOffset, odts[1].Single().Size));
            Assert.True(master.startMeasurements(true));
            data = new byte[8];
            BitConverter.GetBytes(-7.25f).CopyTo(data, 0);
            data[6] = 0x00; data[7] = 0xA0;                   // Temp raw 160 → 0 degC, split over ODT 0 and 1
            master.Receive(0, 2.0, data);
            Assert.True(master.getDAQPhysValue(Meas("Temp"), out temp));
            Assert.Equal(0.0, temp);
        }

        [Theory]
        [InlineData(MDFType.MDF3)]
        [InlineData(MDFType.MDF4)]
        public void MdfFile_WithTwoChannels_ReadsBackNamesUnitsAndValues(MDFType type)
        {
            var path = Path.Combine(Path.GetTempPath(), $"welsaLix_{type}_{Guid.NewGuid():N}.mdf");
            try
            {
                using (var writer = new MDFWriter(type))
                {
                    int grp = writer.createChannelGroup("engine");
                    writer.addMeasurement(grp, "Supply", "V", -20, 20, DATA_TYPE.SWORD, BYTEORDER_TYPE.BYTEORDER_LITTLE_ENDIAN, "supply voltage x1");
                    writer.addMeasurements(grp, new List<DAQMeasurement> { new DAQMeasurement(Meas("Temp"), 0) }, 2, null);
                    short[] supply = { -12, 0, 14 };
                    ushort[] temp = { 160, 560, 1000 };
                    for (int i = 0; i < 3; i++)
                        writer.addDataEntry(grp, 0.1 * i, BitConverter.GetBytes(supply[i]).Concat(new[] { (byte)(temp[i] >> 8), (byte)temp[i] }).ToArray());
                    writer.addDataEntry(99, 1, new byte[4]);              // no such group: ignored
                    Assert.True(writer.save(path));
                }

                var channels = MdfReader.Read(path);
                Assert.Equal(new[] { "time", "Supply", "Temp" }, channels.Select(c => c.Name));
                Assert.Equal(new[] { "s", "V", "degC" }, channels.Select(c => c.Unit));
                Assert.Equal(new[] { 0.0, 0.1, 0.2 }, channels[0].Values);
                Assert.Equal(new[] { -12.0, 0, 14 }, channels[1].Values);
                Assert.Equal(new[] { 0.0, 100, 210 }, channels[2].Values);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DaqListRecordedAsMdf4_LoadsIntoTheChart()
        {
            var path = Path.Combine(Path.GetTempPath(), $"welsaLix_rec_{Guid.NewGuid():N}.mf4");
            try
            {
                using (var master = new TestMaster())
                using (var writer = new MDFWriter())
                {
                    master.configureMeasurements(new List<DAQMeasurement> { new DAQMeasurement(Meas("Temp"), 0), new DAQMeasurement(Meas("Knock"), 1) });
                    Assert.True(master.startMeasurements(false));
                    // as Recording does for XCP / CCP masters: one channel group per DAQ list, then each DAQ list's data
                    foreach (var daq in master.DAQs)
                        writer.addMeasurements(daq.DAQNo, daq.ODTs.Values.SelectMany(o => o).Where(e => e.DataOffset <= 0).Select(e => new DAQMeasurement(e.Measurement, e.Index)).ToList());
                    master.OnValuesReceived += (s, e) => writer.addDataEntry(e.DAQListNo, e.Seconds, e.Data);
                    master.Receive(0, 0.0, new byte[] { 0x00, 0xA0, 0xFB });
                    master.Receive(0, 0.5, new byte[] { 0x02, 0x30, 0x05 });
                    Assert.True(writer.save(path));
                }

                var file = welsaLix.Chart.ChartViewer.ReadFile(path);
                Assert.Equal(new[] { "Temp", "Knock[1]" }, file.Select(c => c.Name));
                Assert.Equal(new[] { "degC", "" }, file.Select(c => c.Unit));
                Assert.Equal(new[] { 0.0, 100.0 }, file[0].YValues);
                Assert.Equal(new[] { -5.0, 5.0 }, file[1].YValues);
                Assert.Equal(new[] { 0.0, 0.5 }, file[1].XValues);
                Assert.Equal((-40.0, 200.0), (file[0].Bounds.Preset.Min, file[0].Bounds.Preset.Max));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void BitMaskedMeasurement_IsRecordedAsTheGaugeShowsIt()
        {
            var path = Path.Combine(Path.GetTempPath(), $"welsaLix_mask_{Guid.NewGuid():N}.mf4");
            try
            {
                using (var master = new TestMaster())
                using (var writer = new MDFWriter())
                {
                    master.configureMeasurements(new List<DAQMeasurement> { new DAQMeasurement(Meas("Status"), 0) });
                    Assert.True(master.startMeasurements(false));
                    writer.addMeasurements(0, new List<DAQMeasurement> { new DAQMeasurement(Meas("Status"), 0) });
                    master.OnValuesReceived += (s, e) => writer.addDataEntry(e.DAQListNo, e.Seconds, e.Data);
                    master.Receive(0, 0.0, new byte[] { 0x12, 0xA5 });             // bits 4..5 of 0x12A5: 2
                    Assert.True(master.getDAQPhysValue(Meas("Status"), out double gauge));
                    Assert.Equal(2.0, gauge);
                    Assert.True(writer.save(path));
                }

                Assert.Equal(new[] { 2.0 }, welsaLixChartLib.MdfFileReader.Read(path).Single(c => c.Name == "Status").Values);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>A small reader of the ASAM MDF 3.x / 4.x layout: first data group, its channels (unsigned /
        /// signed / float, Intel or Motorola), 1:1 or linear conversion, unit from CC (3.x) or CN (4.x).</summary>
        private static class MdfReader
        {
            public sealed class Channel
            {
                public string Name, Unit;
                public List<double> Values = new List<double>();
            }

            public static List<Channel> Read(string path)
            {
                var b = File.ReadAllBytes(path);
                Assert.Equal("MDF     ", Encoding.ASCII.GetString(b, 0, 8));
                int version = BitConverter.ToUInt16(b, 28);
                return version >= 400 ? read4(b) : read3(b);
            }

            private static string str(byte[] b, long at, int len) => Encoding.Latin1.GetString(b, (int)at, len).Split('\0')[0];

            private static double decode(byte[] rec, int byteOff, int bits, bool big, char kind)
            {
                var v = new byte[bits / 8];
                Array.Copy(rec, byteOff, v, 0, v.Length);
                if (big) Array.Reverse(v);
                ulong u = 0;
                for (int i = v.Length - 1; i >= 0; i--) u = (u << 8) | v[i];
                if (kind == 'f') return bits == 32 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                if (kind == 's' && bits < 64 && (u >> (bits - 1)) != 0) return (long)u - (1L << bits);
                return kind == 's' ? (long)u : u;
            }

            private static List<Channel> read3(byte[] b)
            {
                var list = new List<Channel>();
                uint dg = BitConverter.ToUInt32(b, 68);
                uint cg = BitConverter.ToUInt32(b, (int)dg + 8), data = BitConverter.ToUInt32(b, (int)dg + 16);
                int recSize = BitConverter.ToUInt16(b, (int)cg + 20);
                uint count = BitConverter.ToUInt32(b, (int)cg + 22);
                for (uint cn = BitConverter.ToUInt32(b, (int)cg + 8); cn != 0; cn = BitConverter.ToUInt32(b, (int)cn + 4))
                {
                    uint cc = BitConverter.ToUInt32(b, (int)cn + 8);
                    int bitOff = BitConverter.ToUInt16(b, (int)cn + 186), bits = BitConverter.ToUInt16(b, (int)cn + 188), dt = BitConverter.ToUInt16(b, (int)cn + 190);
                    int byteOff = bitOff / 8 + BitConverter.ToUInt16(b, (int)cn + 226);
                    char kind = dt == 1 || dt == 10 || dt == 14 ? 's' : dt == 2 || dt == 3 || (dt >= 11 && dt <= 12) || dt >= 15 ? 'f' : 'u';
                    bool big = dt >= 9 && dt <= 12;
                    int convType = BitConverter.ToUInt16(b, (int)cc + 42);
                    double p1 = convType == 0 ? BitConverter.ToDouble(b, (int)cc + 46) : 0, p2 = convType == 0 ? BitConverter.ToDouble(b, (int)cc + 54) : 1;
                    Assert.True(convType == 0 || convType == 65535);
                    var ch = new Channel { Name = str(b, cn + 26, 32), Unit = str(b, cc + 22, 20) };
                    for (int r = 0; r < count; r++)
                        ch.Values.Add(Math.Round(p2 * decode(b.Skip((int)data + r * recSize).Take(recSize).ToArray(), byteOff, bits, big, kind) + p1, 9));
                    list.Add(ch);
                }
                return list;
            }

            private static long link(byte[] b, long block, int i) => BitConverter.ToInt64(b, (int)block + 24 + 8 * i);

            private static string text4(byte[] b, long block) => block == 0 ? string.Empty : Encoding.UTF8.GetString(b, (int)block + 24, (int)BitConverter.ToInt64(b, (int)block + 8) - 24).Split('\0')[0];

            private static List<Channel> read4(byte[] b)
            {
                var list = new List<Channel>();
                long dg = link(b, 64, 0), cg = link(b, dg, 1), dt = link(b, dg, 2);
                Assert.Equal("##DT", Encoding.ASCII.GetString(b, (int)dt, 4));
                long cgData = cg + 24 + 8 * 6;
                long count = BitConverter.ToInt64(b, (int)cgData + 8);
                int recSize = (int)BitConverter.ToUInt32(b, (int)cgData + 24);
                for (long cn = link(b, cg, 1); cn != 0; cn = link(b, cn, 0))
                {
                    long p = cn + 24 + 8 * 8;
                    int type = b[p + 2], byteOff = (int)BitConverter.ToUInt32(b, (int)p + 4), bits = (int)BitConverter.ToUInt32(b, (int)p + 8);
                    char kind = type >= 4 ? 'f' : type >= 2 ? 's' : 'u';
                    long cc = link(b, cn, 4);
                    double p1 = 0, p2 = 1;
                    if (cc != 0)
                    {
                        Assert.Equal(1, b[cc + 24 + 32]);
                        p1 = BitConverter.ToDouble(b, (int)cc + 24 + 32 + 24);
                        p2 = BitConverter.ToDouble(b, (int)cc + 24 + 32 + 32);
                    }
                    var ch = new Channel { Name = text4(b, link(b, cn, 2)), Unit = text4(b, link(b, cn, 6)) };
                    for (int r = 0; r < count; r++)
                        ch.Values.Add(Math.Round(p2 * decode(b.Skip((int)dt + 24 + r * recSize).Take(recSize).ToArray(), byteOff, bits, type % 2 == 1, kind) + p1, 9));
                    list.Add(ch);
                }
                return list;
            }
        }
    }
}
