/*
 * Declares how the program talks to its user interface: starting it and waiting for it to connect,
 * asking for user names, tokens, billing code ids and an offline printer, and sending processing
 * and user notifications.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;

namespace RemoteProxies
{
    public interface IUiProxy
    {
        /// <summary>
        /// A ManualResetEventSlim, so code waiting on it blocks until it is set.
        /// </summary>
        ManualResetEventSlim UiHasConnected { get; }

        bool StartAndWaitForUi();

        void Stop();

        Task<string> GetUserName(string username, AuthenticationType authenticationType);

        void SaveStoredUserName(string username, string storedUsername);

        Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration);

        Task<long?> GetBillingCodeId(string username, JobInfo jobInfo);

        Task NotifyProcessingStart(string username, KeyValuePair<System.Guid, string> jobGuidTitlePair);

        Task NotifyProcessingEnd(string username, KeyValuePair<System.Guid, string> jobGuidTitlePair);

        /// <summary>
        /// The first overload takes a title, message, optional user and a type that defaults to
        /// Info; the second takes a prepared WindowNotification.
        /// </summary>
        Task NotifyUser(string title, string message, string username = null, NotificationType type = NotificationType.Info);

        Task NotifyUser(WindowNotification windowNotification);

        Task<Printer> GetOfflinePrinter(string username, List<Printer> printers);

        Task UpdateUi(string path);

        Task<string> GetCurrentUserName(string username, string template);

        bool Start();

        void WaitForUi();
    }
}
