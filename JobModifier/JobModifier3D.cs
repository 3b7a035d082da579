/*
 * Passes a job through without changes: it reads input in chunks of the configured buffer size and
 * hands each chunk to the output delegate, with no header or XCPT handling and no cancellation
 * check.
 */
using System;
using System.Threading.Tasks;

namespace JobModifier
{
    using Configuration;
    using Contracts;
    using System.IO;
    using JobDeliverer;

    public class JobModifier3D : IJobModifier, IDisposable
    {
        private readonly IDeliveryConfiguration deliveryConfiguration;

        public JobModifier3D(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }

        public async Task Modify(PrintRequest request, Stream jobData, Func<byte[], Task> writeOutput)
        {
            var buffer = new byte[this.deliveryConfiguration.BufferSize];
            int readLength;

            while ((readLength = await jobData.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                // A short read is copied into an array of exactly the read length so the delegate
                // gets only real data. That smaller array is then the one used for later reads.
                if (buffer.Length != readLength)
                {
                    var oldBuffer = buffer;
                    buffer = new byte[readLength];
                    Array.Copy(oldBuffer, buffer, readLength);
                }

                // The array is reused on the next read, so the delegate must have finished with it
                // by the time its task completes.
                await writeOutput(buffer).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
        }
    }
}
