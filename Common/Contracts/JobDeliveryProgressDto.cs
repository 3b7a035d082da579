/*
 * Progress of a job transfer: the amount transferred so far against the total job size.
 */
namespace Contracts
{
    public class JobDeliveryProgressDto
    {
        public JobDeliveryProgressDto(long transferredSize, long jobSize)
        {
            TransferredSize = transferredSize;
            JobSize = jobSize;
        }

        public long TransferredSize { get; }

        public long JobSize { get; }
    }
}
