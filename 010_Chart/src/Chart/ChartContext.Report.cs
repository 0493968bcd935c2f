using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using welsaLix.Chart;

//
// Summary:
//     PDF report of the chart (PDFsharp): title, chart image and a table of the shown series.
internal sealed partial class ChartContext
{
    private const double ReportMargin = 36;

    //
    // Summary:
    //     Writes the PDF report.
    //
    // Parameters:
    //   file:
    //     PDF file to write.
    //
    //   crosshair:
    //     Add the crosshair read-out of each series.
    //
    //   pngPath:
    //     Screenshot of the chart (optional).
    //
    //   dark:
    //     The screenshot has the dark background.
    //
    //   title:
    //     Report title.
    internal void GeneratePdfReport(string file, bool crosshair, string pngPath, bool dark, string title)
    {
        ReportFontResolver.Register();
        using (PdfDocument document = new PdfDocument())
        {
            document.Info.Title = title ?? string.Empty;
            document.Info.Creator = "welsaLix";
            PdfPage page = NewPage(document);
            XGraphics gfx = XGraphics.FromPdfPage(page);
            XFont titleFont = CreateFont(14, XFontStyleEx.Bold);
            XFont font = CreateFont(8, XFontStyleEx.Regular);
            double width = page.Width.Point - 2 * ReportMargin;
            double y = ReportMargin;

            if (titleFont != null)
            {
                gfx.DrawString(title ?? string.Empty, titleFont, XBrushes.Black, new XRect(ReportMargin, y, width, 20), XStringFormats.TopLeft);
                y += 24;
            }
            if (!string.IsNullOrEmpty(pngPath) && File.Exists(pngPath))
            {
                using (XImage image = XImage.FromFile(pngPath))
                {
                    double height = Math.Min(page.Height.Point * 0.6, width * image.PixelHeight / Math.Max(1, image.PixelWidth));
                    double imageWidth = height * image.PixelWidth / Math.Max(1, image.PixelHeight);
                    if (dark)
                    {
                        gfx.DrawRectangle(XBrushes.Black, ReportMargin, y, imageWidth, height);
                    }
                    gfx.DrawImage(image, ReportMargin, y, imageWidth, height);
                    y += height + 12;
                }
            }
            if (font == null)
            {
                gfx.Dispose();
                document.Save(file);
                return;
            }

            double[] columns = { 0, 0.45, 0.6, 0.72, 0.84 };
            string[] header = { "Series", "Unit", "Min", "Max", crosshair ? "Crosshair" : string.Empty };
            foreach (SeriesCollection collection in this.seriesList)
            {
                List<LineSeries> shown = collection.Where(s => s.Active && s != this.xAxisSerie).OrderBy(s => s.Unit, StringComparer.Ordinal).ThenBy(s => s.SortName, StringComparer.Ordinal).ToList();
                if (y > page.Height.Point - ReportMargin - 40)
                {
                    gfx.Dispose();
                    page = NewPage(document);
                    gfx = XGraphics.FromPdfPage(page);
                    y = ReportMargin;
                }
                DataLimits x = this.GetXLimits(collection);
                string name = string.IsNullOrEmpty(collection.Prefix) ? collection.Name : collection.Prefix + " - " + collection.Name;
                gfx.DrawString(name + "  (" + x.Min.FormatDouble(3) + " .. " + x.Max.FormatDouble(3) + ")", font, XBrushes.Black, ReportMargin, y, XStringFormats.TopLeft);
                y += 12;
                DrawRow(gfx, font, XBrushes.Black, header, columns, width, y);
                y += 11;
                foreach (LineSeries serie in shown)
                {
                    if (y > page.Height.Point - ReportMargin)
                    {
                        gfx.Dispose();
                        page = NewPage(document);
                        gfx = XGraphics.FromPdfPage(page);
                        y = ReportMargin;
                    }
                    welsaLix.Chart.ChartColor color = GetColor(serie.ColorIndex, false);
                    XSolidBrush brush = new XSolidBrush(XColor.FromArgb(color.R, color.G, color.B));
                    gfx.DrawRectangle(brush, ReportMargin - 10, y + 2, 6, 6);
                    bool hasData = serie.Bounds.Data.Min <= serie.Bounds.Data.Max;
                    string[] row =
                    {
                        serie.DisplayName,
                        serie.Unit,
                        hasData ? serie.Bounds.Data.Min.FormatDouble(serie.DecimalCount) : "-",
                        hasData ? serie.Bounds.Data.Max.FormatDouble(serie.DecimalCount) : "-",
                        crosshair && !serie.Viewport.Equals(ViewRect.Empty) ? serie.Viewport.BottomRight.Y.FormatDouble(serie.DecimalCount) : string.Empty
                    };
                    DrawRow(gfx, font, brush, row, columns, width, y);
                    y += 11;
                }
                y += 8;
            }
            gfx.Dispose();
            document.Save(file);
        }
    }

    private static PdfPage NewPage(PdfDocument document)
    {
        PdfPage page = document.AddPage();
        page.Size = PageSize.A4;
        page.Orientation = PageOrientation.Landscape;
        return page;
    }

    private static void DrawRow(XGraphics gfx, XFont font, XBrush brush, string[] cells, double[] columns, double width, double y)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            gfx.DrawString(cells[i] ?? string.Empty, font, brush, ReportMargin + columns[i] * width, y, XStringFormats.TopLeft);
        }
    }

    //
    // Summary:
    //     Creates a report font, or null when the system has no font for it (the report then holds no text).
    private static XFont CreateFont(double size, XFontStyleEx style)
    {
        try
        {
            return new XFont(ReportFontResolver.Family, size, style);
        }
        catch (Exception)
        {
            return null;
        }
    }

    //
    // Summary:
    //     Finds a TrueType font file of the system for the report when the platform gives none (not Windows).
    private sealed class ReportFontResolver : IFontResolver
    {
        internal const string Family = "Arial";

        private static readonly object Lock = new object();

        private static readonly string[][] Candidates =
        {
            new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf" },
            new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arialbd.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf" },
        };

        internal static void Register()
        {
            lock (Lock)
            {
                if (GlobalFontSettings.FontResolver == null && GlobalFontSettings.FallbackFontResolver == null)
                {
                    GlobalFontSettings.FallbackFontResolver = new ReportFontResolver();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string path = Candidates[bold ? 1 : 0].Concat(Candidates[0]).FirstOrDefault(File.Exists) ?? FindAnyFont();
            return path == null ? null : new FontResolverInfo(path);
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }

        private static string FindAnyFont()
        {
            foreach (string dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" })
            {
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    string file = Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories).FirstOrDefault();
                    if (file != null)
                    {
                        return file;
                    }
                }
            }
            return null;
        }
    }
}
