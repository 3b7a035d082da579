/*
 * Declares the user and billing-code queries sent to the controller, plus Start, Stop and the
 * ICommunicationClient they run over. UserServer implements every query, leaving Start, Stop and
 * Client to subclasses.
 */
using System;
using System.Threading.Tasks;
using Contracts;

namespace RemoteProxies
{
    public interface IUserServer
    {
        ICommunicationClient Client { get; }

        Task<bool> Start();

        void Stop();

        /// <summary>
        /// logCredentials lets a caller keep credential values out of the debug log.
        /// </summary>
        Task<AuthenticationResult> Authenticate<TCredentials>(string service, TCredentials credentials, bool logCredentials = true);

        Task<bool> CheckUserName(string userName);

        Task<BillingCode[]> LoadRootBillingCodes(BillingCodeRequest billingCodeRequest);

        Task<BillingCode> LoadBillingCode(BillingCodeRequest billingCodeRequest);

        Task<bool> SelectBillingCode(BillingCodeRequest billingCodeRequest);

        Task<BillingCode[]> LoadRecentlyUsedBillingCodes(BillingCodeRequest billingCodeRequest);

        Task<BillingCode[]> SearchBillingCodes(BillingCodeSearchRequest billingCodeSearchRequest);

        Task<bool> UserIsJobOwner(string username, Guid jobGuid);
    }
}
