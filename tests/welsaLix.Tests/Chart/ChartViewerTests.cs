using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using welsaLix.Chart;
using Xunit;

namespace welsaLix.Tests.Chart
{
    public class ChartViewerTests
    {
        [Fact]
        public void RecordedMdf4FileLoadsIntoSeriesWithNamesUnitsAndSamples()
        {
            string path = Path.Combine(Path.GetTempPath(), "welsaLix-" + Guid.NewGuid() + ".mf4");
            try
            {
                File.WriteAllBytes(path, Mdf4(new[] { 0.0, 0.5, 1.0 }, new ushort[] { 0, 10, 20 }, new sbyte[] { -1, 0, 5 }));

                SeriesCollection file = ChartViewer.ReadFile(path);

                Assert.Equal(Path.GetFileName(path), file.Name);
                Assert.Equal(new[] { "nmot", "tmot" }, file.Select(s => s.Name));
                Assert.Equal(new[] { "1/min", "degC" }, file.Select(s => s.Unit));
                Assert.All(file, s => Assert.True(s.Active));
                Assert.Equal("engine speed", file[0].Desc);
                Assert.Equal(new[] { 100.0, 150.0, 200.0 }, file[0].YValues);
                Assert.Equal(new[] { -1.0, 0.0, 5.0 }, file[1].YValues);
                Assert.Equal(new[] { 0.0, 0.5, 1.0 }, file[1].XValues);
                Assert.Equal(1.0, file.LengthInSecs);
                Assert.Equal((0.0, 8000.0), (file[0].Bounds.Preset.Min, file[0].Bounds.Preset.Max));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FileOtherThanMdf4IsRefused()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("MDF     3.30    ").Concat(new byte[48]).ToArray());
                Assert.Throws<NotSupportedException>(() => ChartViewer.ReadFile(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        // MDF 4.10: one data group, one channel group: time (master, float64), nmot (uint16, linear 100 + 5x, limits 0..8000), tmot (int8)
        private static byte[] Mdf4(double[] time, ushort[] nmot, sbyte[] tmot)
        {
            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes("MDF     4.10    welsaLix"));
            file.Write(new byte[4]);
            file.Write(BitConverter.GetBytes((ushort)410));
            file.Write(new byte[34]);
            long Block(string id, long[] links, byte[] data)
            {
                long at = file.Position;
                file.Write(Encoding.ASCII.GetBytes("##" + id));
                file.Write(new byte[4]);
                file.Write(BitConverter.GetBytes((long)(24 + 8 * links.Length + data.Length)));
                file.Write(BitConverter.GetBytes((long)links.Length));
                foreach (long link in links)
                    file.Write(BitConverter.GetBytes(link));
                file.Write(data);
                file.Write(new byte[(8 - file.Position % 8) % 8]);
                return at;
            }
            long Text(string id, string text) => Block(id, new long[0], Encoding.UTF8.GetBytes(text + "\0"));
            byte[] Channel(byte type, byte dataType, int byteOffset, int bits, uint flags, double min, double max)
            {
                var data = new List<byte> { type, (byte)(type == 2 ? 1 : 0), dataType, 0 };
                data.AddRange(BitConverter.GetBytes(byteOffset));
                data.AddRange(BitConverter.GetBytes(bits));
                data.AddRange(BitConverter.GetBytes(flags));
                data.AddRange(new byte[8]);
                foreach (double d in new[] { 0, 0, min, max, 0, 0.0 })
                    data.AddRange(BitConverter.GetBytes(d));
                return data.ToArray();
            }

            long hd = Block("HD", new long[6], new byte[32]);
            var records = new List<byte>();
            for (int i = 0; i < time.Length; i++)
                records.AddRange(BitConverter.GetBytes(time[i]).Concat(BitConverter.GetBytes(nmot[i])).Append((byte)tmot[i]));
            long dt = Block("DT", new long[0], records.ToArray());
            long conversion = Block("CC", new long[4], new byte[] { 1, 0, 0, 0, 0, 0, 2, 0 }.Concat(new byte[16]).Concat(BitConverter.GetBytes(100.0)).Concat(BitConverter.GetBytes(5.0)).ToArray());
            long cnTmot = Block("CN", new long[] { 0, 0, Text("TX", "tmot"), 0, 0, 0, Text("TX", "degC"), 0 }, Channel(0, 2, 10, 8, 0, 0, 0));
            long cnNmot = Block("CN", new long[] { cnTmot, 0, Text("TX", "nmot"), 0, conversion, 0, Text("MD", "<CNunit><TX>1/min</TX></CNunit>"), Text("MD", "<CNcomment><TX>engine speed</TX></CNcomment>") }, Channel(0, 0, 8, 16, 0x10, 0, 8000));
            long cnTime = Block("CN", new long[] { cnNmot, 0, Text("TX", "t"), 0, 0, 0, Text("TX", "s"), 0 }, Channel(2, 4, 0, 64, 0, 0, 0));
            var cgData = new byte[32];
            BitConverter.GetBytes((long)time.Length).CopyTo(cgData, 8);
            BitConverter.GetBytes(11).CopyTo(cgData, 20);
            long cg = Block("CG", new long[] { 0, cnTime, 0, 0, 0, 0 }, cgData);
            long dg = Block("DG", new long[] { 0, cg, dt, 0 }, new byte[8]);
            file.Position = hd + 24;
            file.Write(BitConverter.GetBytes(dg));
            return file.ToArray();
        }
    }
}
