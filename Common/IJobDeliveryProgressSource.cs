/*
 * Tracks the transferred bytes of one job delivery against its size, and carries the delivery's
 * cancellation.
 */
using System;
using System.Threading;
using Contracts;

namespace Common
{
    public interface IJobDeliveryProgressSource : IDisposable
    {
        bool IsCancellationRequested { get; }

        CancellationToken CancellationToken { get; }

        void Cancel();

        JobDeliveryProgressDto GetJobDeliveryProgress();

        void AddToTransferredSize(long size);
    }
}
