/*
 * Prints a request, optionally sending notifications and taking a cancellation source.
 */
using System.Threading;
using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    public interface IPrinter
    {
        Task<PrintResult> Print(PrintRequest request, bool sendNotifications = true, CancellationTokenSource cancellationTokenSource = null);
    }
}
