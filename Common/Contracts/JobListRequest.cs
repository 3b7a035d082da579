/*
 * Asks for the jobs of one spooler and one provider, each named by a string id.
 */
namespace Contracts
{
    public class JobListRequest
    {
        public JobListRequest(string spoolerId, string providerId)
        {
            SpoolerId = spoolerId;
            ProviderId = providerId;
        }

        public string SpoolerId { get; }

        public string ProviderId { get; }
    }
}
