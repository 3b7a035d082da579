using System.Threading.Tasks;

namespace SpoolerInterface
{
    /// <summary>
    /// Sends print notifications (PrintResult, PrintProgress) to the Controller.
    /// </summary>
    public interface IPrintNotifier : IRemoteProxy
    {
        /// <summary>
        /// T is the notification type, such as PrintResult or PrintProgress.
        /// </summary>
        Task<bool> Send<T>(T printNotification);
    }
}
