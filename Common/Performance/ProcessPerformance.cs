using System;
using System.Diagnostics;
using Configuration;

namespace Performance
{
    /// <summary>
    /// Adds the process's memory use and the time since the previous measurement to a log message.
    /// </summary>
    public class ProcessPerformance : IPerformance
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private long lastElapsedMilliseconds;

        public string PerformanceInfo(string message)
        {
            var elapsed = stopwatch.ElapsedMilliseconds;
            // Exchange stores this reading and returns the previous one in one step, so each span
            // is counted once. For example, 1200 ms earlier and 1500 ms now gives 300 ms.
            var sinceLast = elapsed - System.Threading.Interlocked.Exchange(ref lastElapsedMilliseconds, elapsed);
            using (var process = Process.GetCurrentProcess())
            {
                // GetTotalMemory(false) forces no collection, so the heap figure can include
                // garbage not yet collected.
                return $"{message} [working set {process.WorkingSet64 / 1024} KB, managed heap {GC.GetTotalMemory(false) / 1024} KB, {sinceLast} ms since last measurement]";
            }
        }
    }
}
