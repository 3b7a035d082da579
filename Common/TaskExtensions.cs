using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Before tells whether a task completes before another task or a timeout; the task itself is never cancelled.
    /// </summary>
    public static class TaskExtensions
    {
        public static async Task<bool> Before(this Task task, Task other)
        {
            return await Task.WhenAny(task, other).ConfigureAwait(false) == task;
        }

        public static async Task<bool> Before(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellation = new CancellationTokenSource())
            {
                var completed = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellation.Token)).ConfigureAwait(false);
                // Cancel the pending delay so that its timer stops once the task has won.
                timeoutCancellation.Cancel();
                return completed == task;
            }
        }

        /// <summary>
        /// With requireTrueResult, true only when the task completes first and its result is true.
        /// </summary>
        public static async Task<bool> Before(this Task<bool> task, Task other, bool requireTrueResult)
        {
            // Result does not block, because it is read only after Before returned true, so the
            // task is complete. A faulted task rethrows here as AggregateException.
            return await task.Before(other).ConfigureAwait(false) && (!requireTrueResult || task.Result);
        }
    }
}
