// Stands in for bravelia.Helpers.TimeBase (the library's common time base), written from its callers in 001 and 003.
using System;
using System.Diagnostics;

namespace bravelia.Helpers
{
    public static class TimeBase
    {
        static readonly Stopwatch mWatch = Stopwatch.StartNew();

        /// <summary>Stopwatch ticks since start (Stopwatch.Frequency per second)</summary>
        public static long ElapsedTicks { get { return mWatch.ElapsedTicks; } }

        public static TimeSpan Elapsed { get { return mWatch.Elapsed; } }

        /// <summary>Seconds since start, the time stamp of DAQ values</summary>
        public static double ElapsedDAQSeconds { get { return (double)mWatch.ElapsedTicks / Stopwatch.Frequency; } }
    }
}
