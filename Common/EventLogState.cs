/*
 * Logs disk space messages to the EventLog logger only when the disk space state changes, so
 * repeated reports of the same state stay silent.
 */
using NLog;

namespace Common
{
    public class EventLogState : IEventLogState
    {
        private enum DiskSpaceState
        {
            Sufficient,
            RunningLow,
            NotAvailable
        }

        private static readonly Logger logger = LogManager.GetLogger("EventLog");
        private readonly object sync = new object();
        private DiskSpaceState state = DiskSpaceState.Sufficient;

        public void LogDiskSpaceRestored(string message) => Log(DiskSpaceState.Sufficient, LogLevel.Info, message);

        public void LogDiskSpaceIsRunningLow(string message) => Log(DiskSpaceState.RunningLow, LogLevel.Warn, message);

        public void LogNoDiskSpaceAvailable(string message) => Log(DiskSpaceState.NotAvailable, LogLevel.Error, message);

        /// <summary>
        /// The compare and the update happen under the lock, so two threads reporting the same new
        /// state log it once. Because the start state is Sufficient, a first LogDiskSpaceRestored
        /// logs nothing.
        /// </summary>
        private void Log(DiskSpaceState newState, LogLevel level, string message)
        {
            lock (sync)
            {
                if (state == newState)
                {
                    return;
                }

                state = newState;
            }

            logger.Log(level, message);
        }
    }
}
