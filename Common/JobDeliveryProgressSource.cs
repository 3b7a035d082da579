/*
 * Counts the transferred bytes of a delivery with Interlocked, so additions and reads on different
 * threads stay consistent. Wraps a CancellationTokenSource that stops the delivery.
 */
using System.Threading;
using Contracts;

namespace Common
{
    /// <summary>
    /// Progress and cancellation of one job delivery: bytes are added by the modifier while the progress is read elsewhere.
    /// </summary>
    public class JobDeliveryProgressSource : IJobDeliveryProgressSource
    {
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly long jobSize;
        private long transferredSize;

        public JobDeliveryProgressSource(long jobSize)
        {
            this.jobSize = jobSize;
        }

        public bool IsCancellationRequested => cancellationTokenSource.IsCancellationRequested;

        public CancellationToken CancellationToken => cancellationTokenSource.Token;

        public void Cancel() => cancellationTokenSource.Cancel();

        /// <summary>
        /// Sizes accumulate and nothing caps the sum at jobSize, so the reported progress can
        /// exceed the job size.
        /// </summary>
        public void AddToTransferredSize(long size) => Interlocked.Add(ref transferredSize, size);

        public JobDeliveryProgressDto GetJobDeliveryProgress()
        {
            return new JobDeliveryProgressDto(Interlocked.Read(ref transferredSize), jobSize);
        }

        /// <summary>
        /// After Dispose, reading CancellationToken or calling Cancel throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose() => cancellationTokenSource.Dispose();
    }
}
