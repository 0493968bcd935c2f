using welsaLix.Chart.Properties;
using System;
using System.Collections.Generic;
using System.Windows;

namespace welsaLix.Chart
{
    public sealed class SeriesCollection : List<LineSeries>, IDisposable
    {
        //
        // Summary:
        //     Gets length of the file in number of seconds.
        public double LengthInSecs { get; internal set; }
        internal bool IsMaster { get; set; }

        //
        // Summary:
        //     Gets name of the file.
        public readonly string Name;
                
        //
        // Summary:
        //     Gets file prefix.
        public string Prefix { get; internal set; }

        public SeriesCollection(string name = null)
        {
            this.Name = name ?? string.Empty;
        }

        //
        // Summary:
        //     Releases the resources used by the instance of this type.
        public void Dispose()
        {
            // Frees every series' unmanaged buffer, then empties the list.
            foreach (LineSeries serie in this)
            {
                ((IDisposable)serie).Dispose();

            }
            this.Clear();
        }
        new public void Add(LineSeries serie)
        {
            base.Add(serie);
        }

        internal double Duration;
        internal uint Version;
        internal ViewRect Viewport;

        /// <summary>
        /// new hides List.Remove: a caller holding this as List&lt;LineSeries&gt; reaches the base
        /// Remove and skips the Dispose. The series is disposed even when it is not in the list.
        /// </summary>
        new public void Remove(LineSeries serie)
        {
            ((IDisposable)serie).Dispose();
            base.Remove(serie);
        }
    }
}
