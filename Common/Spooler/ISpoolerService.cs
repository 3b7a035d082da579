using System.Threading.Tasks;
using SpoolerInterface;

namespace Spooler
{
    /// <summary>
    /// Contract for starting and stopping the spooler and for reaching its print notification
    /// queue.
    /// </summary>
    public interface ISpoolerService
    {
        IPrintNotifier PrintNotificationQueue { get; }

        Task<bool> Start();

        Task Stop(IPrintNotifier surrogateNotifier = null);
    }
}
