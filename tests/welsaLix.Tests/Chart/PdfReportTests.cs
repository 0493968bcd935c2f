using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace welsaLix.Tests.Chart
{
    public class PdfReportTests
    {
        [Fact]
        public void ReportOfALoadedChartIsAPdfThatOpens()
        {
            string dir = Directory.CreateTempSubdirectory("welsaLix-pdf").FullName;
            try
            {
                string png = Path.Combine(dir, "chart.png");
                File.WriteAllBytes(png, BlankPng(8, 4));
                string pdf = Path.Combine(dir, "report.pdf");
                using var context = new ChartContext();
                context.AddSeriesToEnd(ChartContextTests.File("a.mf4"));

                context.GeneratePdfReport(pdf, false, png, false, "Chart report");

                using PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
                Assert.True(document.PageCount >= 1);
                Assert.Equal("Chart report", document.Info.Title);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // a white RGB image: signature, IHDR, IDAT (zlib), IEND
        private static byte[] BlankPng(int width, int height)
        {
            var raw = new byte[height * (1 + 3 * width)];
            for (int i = 0; i < raw.Length; i++)
                raw[i] = (byte)(i % (1 + 3 * width) == 0 ? 0 : 255);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
                z.Write(raw, 0, raw.Length);
            var header = new byte[13];
            BigEndian(width).CopyTo(header, 0);
            BigEndian(height).CopyTo(header, 4);
            header[8] = 8;
            header[9] = 2;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write(BigEndian(data.Length));
            png.Write(typed);
            png.Write(BigEndian((int)~crc));
        }

        private static byte[] BigEndian(int value) => BitConverter.GetBytes(value).Reverse().ToArray();
    }
}
