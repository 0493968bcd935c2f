using System;
using System.IO;
using System.Runtime.CompilerServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace welsaLix.Tests.Chart
{
    public class PdfReportTests
    {
        private static string Here([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        [Fact]
        public void ReportOfALoadedChartIsAPdfThatOpens()
        {
            string dir = Directory.CreateTempSubdirectory("welsaLix-pdf").FullName;
            try
            {
                string png = Path.Combine(Here(), "..", "..", "..", "welsaLix", "Common", "blank.png");   // the program's placeholder image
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
    }
}
