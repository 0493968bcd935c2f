using System.Linq;
using welsaLix.Chart;
using Xunit;

namespace welsaLix.Tests.Chart
{
    public class ChartContextTests
    {
        private static readonly double[] Time = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        internal static SeriesCollection File(string name)
        {
            var file = new SeriesCollection(name);
            file.Add(new LineSeries(file, "u1", "Voltage 1", "V", Time, new double[] { 1, 2, 3, 4, 5, 4, 3, 2, 1, 1 }));
            file.Add(new LineSeries(file, "u2", "Voltage 2", "V", Time, new double[] { -2, 0, 0, 3, 0, 0, 0, 0, 0, 0 }));
            file.Add(new LineSeries(file, "i1", "Current", "A", Time, new double[] { 10, 20, 15, 15, 15, 15, 15, 15, 15, 15 }));
            file.ForEach(s => s.Active = true);
            return file;
        }

        [Theory]
        [InlineData(true, new[] { "A", "V" }, new[] { 1, 2 })]
        [InlineData(false, new[] { "i1", "u1", "u2" }, new[] { 1, 1, 1 })]
        public void GroupsSeriesByUnitOrOnePerSeries(bool byUnit, string[] titles, int[] sizes)
        {
            using var context = new ChartContext();
            context.AddSeriesToEnd(File("a.mf4"));
            context.SelectSeriesGroup(byUnit, false, false);

            Assert.Equal(titles, context.Groups.Select(g => byUnit ? g.Title : g.Series[0].Name).OrderBy(t => t));
            Assert.Equal(sizes, context.Groups.Select(g => g.Series.Count).OrderBy(n => n));
            Assert.Equal(3, context.SeriesList[0].Select(s => s.ColorIndex).Distinct().Count());
            Assert.Equal(9.0, context.SeriesList[0].LengthInSecs);
        }

        [Fact]
        public void GroupLimitsAreComputedAndAManualLimitReplacesThem()
        {
            using var context = new ChartContext();
            context.AddSeriesToEnd(File("a.mf4"));
            SeriesGroup volts = context.Groups.Single(g => g.Title == "V");
            SeriesGroup amps = context.Groups.Single(g => g.Title == "A");

            Assert.Equal((-2.0, 5.0), Pair(volts.GetLimits(false, 26)));
            var auto = volts.GetLimits(true, 26);
            Assert.True(auto.Min < -2 && auto.Max > 5);

            context.SetManuelUnits();
            Assert.Equal((-2.0, 5.0), Pair(context.LimitsByUnit["V"].Limits));
            context.LimitsByUnit.SetAxisDomain("V", 10, -10);
            context.SetManuelUnits();

            Assert.Equal((-10.0, 10.0), Pair(volts.GetLimits(false, 26)));
            Assert.Equal((10.0, 20.0), Pair(amps.GetLimits(false, 26)));
        }

        [Fact]
        public void HiddenSeriesLeaveTheGroupsAndTheirUnitLimitsAreHidden()
        {
            using var context = new ChartContext();
            context.AddSeriesToEnd(File("a.mf4"));
            context.SelectAllSeries(false, context.SeriesList[0].Single(s => s.Unit == "A"));
            context.SetManuelUnits();

            Assert.Equal(new[] { "V" }, context.Groups.Select(g => g.Title));
            Assert.False(context.LimitsByUnit.ContainsKey("A"));

            context.SelectAllSeries(false, null);
            context.SetManuelUnits();
            Assert.Empty(context.Groups);
            Assert.False(context.LimitsByUnit["V"].IsFixed);
        }

        [Fact]
        public void XRangeOfAFileLimitsTheSamplesShown()
        {
            using var context = new ChartContext();
            var first = File("a.mf4");
            var second = File("b.mf4");
            context.AddSeriesToEnd(first);
            context.AddSeriesToEnd(second);

            context.SetXRange(first, 2.5, 3.5);

            LineSeries u1 = first[0];
            Assert.Equal((2, 5), (u1.FirstVisibleIndex, u1.LastVisibleIndex));
            Assert.Equal(4, u1.VisiblePoints);
            Assert.Equal((3.0, 5.0), Pair(u1.Bounds.Data));
            Assert.Equal((2.5, 3.5), Pair(context.GetXLimits(first)));
            Assert.Equal(10, second[0].VisiblePoints);
            Assert.Equal((0.0, 9.0), Pair(context.GetXLimits(second)));
            Assert.Equal("2", second.Prefix);
        }

        [Fact]
        public void XAxisSeriesTakesItsValuesAsXOfItsFile()
        {
            using var context = new ChartContext();
            var file = File("a.mf4");
            context.AddSeriesToEnd(file);

            Assert.True(context.SetXAxisSerie(file[2]));
            Assert.False(context.SetXAxisSerie(file[2]));

            Assert.Equal((10.0, 20.0), Pair(context.GetXLimits(file)));
            Assert.DoesNotContain(context.Groups.SelectMany(g => g.Series), s => s == file[2]);
            Assert.Equal(20.0, ChartContext.GetSample(file[0], 1).X);
        }

        [Fact]
        public void CrosshairReadsTheSampleAtOrBeforeItsTimeInEachStackedBand()
        {
            using var context = new ChartContext();
            var file = File("a.mf4");
            context.AddSeriesToEnd(file);

            Assert.True(context.SetCrosshairPos(new ChartPoint(350, 10), 900, 500, 200, 50, false, 26));
            Assert.False(context.SetCrosshairPos(new ChartPoint(350, 10), 900, 500, 200, 50, false, 26));

            Assert.Equal(3.5, file.Viewport.BottomRight.X);
            LineSeries u1 = file[0], i1 = file[2];
            Assert.Equal((3.0, 4.0), (u1.Viewport.BottomRight.X, u1.Viewport.BottomRight.Y));
            Assert.Equal(3, u1.Viewport.Depth);
            Assert.Equal(300.0, u1.Viewport.TopLeft.X, 9);
            // band 1 (V, -2..5) lies 250 px above band 0 (A, 10..20)
            Assert.Equal(250 - 6 * 200 / 7.0, u1.Viewport.TopLeft.Y, 9);
            Assert.Equal(500 - 5 * 200 / 10.0, i1.Viewport.TopLeft.Y, 9);
        }

        private static (double, double) Pair(DataLimits limits) => (limits.Min, limits.Max);
    }
}
