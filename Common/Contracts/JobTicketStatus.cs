/*
 * Answer to a job ticket: whether the job was accepted, a message to show, and whether acceptance
 * should be retried, which defaults to false.
 */
namespace Contracts
{
    public class JobTicketStatus
    {
        public JobTicketStatus(bool jobAccepted, string messageToDisplay, bool retryJobAcceptance = false)
        {
            JobAccepted = jobAccepted;
            MessageToDisplay = messageToDisplay;
            RetryJobAcceptance = retryJobAcceptance;
        }

        public bool JobAccepted { get; }

        public string MessageToDisplay { get; }

        public bool RetryJobAcceptance { get; }
    }
}
