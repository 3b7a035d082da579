/*
 * Declares one asynchronous call that transfers a JobInfo and returns a bool.
 */
using System.Threading.Tasks;
using Contracts;

namespace RemoteProxies
{
    public interface IJobTransferSender
    {
        Task<bool> TransferJob(JobInfo jobInfo);
    }
}
