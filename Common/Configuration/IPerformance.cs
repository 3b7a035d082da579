namespace Configuration
{
    /// <summary>
    /// Adds performance figures to a log message; implemented in namespace Performance.
    /// </summary>
    public interface IPerformance
    {
        string PerformanceInfo(string message);
    }
}
