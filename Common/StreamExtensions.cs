using System;
using System.IO;
using System.Threading.Tasks;

namespace Common
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Thin wrapper so that callers choose the buffer size.
        /// </summary>
        public static Task Copy(this Stream source, Stream destination, int bufferSize) => source.CopyToAsync(destination, bufferSize);

        /// <summary>
        /// Reads the stream to its end and hands each read block, sized to the bytes read, to processBuffer.
        /// </summary>
        public static async Task Process(this Stream source, Func<byte[], Task> processBuffer, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            int read;
            // ReadAsync returns 0 only at end of stream; shorter reads can also happen before the
            // end.
            while ((read = await source.ReadAsync(buffer, 0, bufferSize).ConfigureAwait(false)) > 0)
            {
                // A fresh array for each block, so processBuffer may keep it after the next read
                // reuses the buffer.
                var block = new byte[read];
                Buffer.BlockCopy(buffer, 0, block, 0, read);
                await processBuffer(block).ConfigureAwait(false);
            }
        }
    }
}
