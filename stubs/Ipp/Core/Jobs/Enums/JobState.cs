// Stand-in for the IPP client library (not public): the job-state values the spooler names (RFC 8011).
namespace Ipp.Core.Jobs.Enums
{
    public enum JobState
    {
        Stopped = 6,
        Canceled = 7,
        Aborted = 8,
        Completed = 9
    }
}
