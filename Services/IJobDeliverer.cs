/*
 * Defines an asynchronous print contract that takes a request, a job and a progress source, and
 * yields a print attempt.
 */
using System.Threading.Tasks;
using Common;
using Contracts;

namespace Services
{
    public interface IJobDeliverer
    {
        Task<PrintAttempt> Print(PrintRequest request, Job job, IJobDeliveryProgressSource jobDeliveryProgressSource);
    }
}
