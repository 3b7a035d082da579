// Stand-in for the IPP client library (not public): job-state values (RFC 8011).
namespace Ipp.Core.Jobs.Enums
{
    public enum JobState
    {
        Pending = 3,
        PendingHeld = 4,
        Processing = 5,
        Stopped = 6,
        Canceled = 7,
        Aborted = 8,
        Completed = 9
    }
}
