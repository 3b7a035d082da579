namespace Common
{
    /// <summary>
    /// Logs the disk space state of the job store, once per change of state.
    /// </summary>
    public interface IEventLogState
    {
        /// <summary>
        /// Each method takes the message to log if the state changes.
        /// </summary>
        void LogDiskSpaceRestored(string message);
        void LogDiskSpaceIsRunningLow(string message);
        void LogNoDiskSpaceAvailable(string message);
    }
}
