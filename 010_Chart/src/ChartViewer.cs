using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using welsaLixChartLib;

namespace welsaLix.Chart
{
    /// <summary>
    /// Loads a recorded measurement file into a chart control (viewer page and drag and drop of the main window).
    /// </summary>
    public static class ChartViewer
    {
        /// <summary>
        /// Reads a recorded file and adds its series to the chart.
        /// </summary>
        /// <param name="chart">Chart control</param>
        /// <param name="path">Recorded file; nothing happens without one</param>
        public static void LoadFile(GLChart chart, string path)
        {
            if (chart == null || string.IsNullOrEmpty(path))
                return;
            chart.AddSeries(ReadFile(path));
        }

        /// <summary>
        /// Removes all series from the chart.
        /// </summary>
        /// <param name="chart">Chart control</param>
        public static void ClearData(GLChart chart)
        {
            chart?.ClearSeries();
        }

        /// <summary>
        /// Reads a recorded file into the series of one file (no WPF type involved).
        /// </summary>
        /// <param name="path">Recorded file</param>
        /// <returns>One series per recorded channel, X = time in seconds</returns>
        internal static SeriesCollection ReadFile(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Recorded file not found", path);
            var collection = new SeriesCollection(Path.GetFileName(path));
            foreach (RecordedChannel channel in ReadChannels(path))
            {
                collection.Add(new LineSeries(collection, channel.Name, channel.Description, channel.Unit, channel.Times, channel.Values,
                    DrawMode.Continuous, channel.Min, channel.Max, channel.DecimalCount) { Active = true });
                if (channel.Times.Length > 0)
                    collection.LengthInSecs = Math.Max(collection.LengthInSecs, channel.Times[channel.Times.Length - 1]);
            }
            return collection;
        }

        /// <summary>
        /// Reads the channels of a recorded file: names, units and samples. This is the seam to the file reader.
        /// </summary>
        /// <param name="path">Recorded file</param>
        internal static IList<RecordedChannel> ReadChannels(string path)
        {
            return MdfFileReader.Read(path);
        }
    }
}
