/*
 * Outcome of an accounted print job: completed or failed.
 */
namespace SafeQ.Api.SpoolerController.Models
{
    public enum JobStatus
    {
        Completed,
        Failed
    }
}
