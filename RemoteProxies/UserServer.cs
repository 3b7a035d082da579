/*
 * Implements the user and billing-code queries of IUserServer over a communication client that
 * subclasses supply together with Start and Stop. Each query logs at debug level (except
 * UserIsJobOwner and CheckUserName), sends one request through Client.TryRequest with no extra
 * parameters and retry enabled, then hands the returned status to ValidateResponseStatus. That
 * check throws ApplicationException unless the status is Succeeded, so a caller gets either the
 * reply's Data or an exception, never a failed response.
 */
using System;
using System.Threading.Tasks;
using Contracts;
using NLog;

namespace RemoteProxies
{
    public abstract class UserServer : IUserServer
    {
        /// <summary>
        /// Used only for debug traces of outgoing requests.
        /// </summary>
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every request method dereferences this, so it must be non-null before any of them is
        /// called.
        /// </summary>
        public abstract ICommunicationClient Client { get; }

        /// <summary>
        /// Left to subclasses; nothing in this class calls Start or Stop.
        /// </summary>
        public abstract Task<bool> Start();

        public abstract void Stop();

        /// <summary>
        /// When logCredentials is true the debug line includes credentials.ToString(), so a null
        /// credentials object would throw there before any request is sent; when false an empty
        /// string is logged instead.
        /// </summary>
        public async Task<AuthenticationResult> Authenticate<TCredentials>(string service, TCredentials credentials, bool logCredentials = true)
        {
            logger.Debug("Authenticating user " + (logCredentials ? credentials.ToString() : "") + " via [" + service + "] in Controller.");

            // shouldRetry is true here and in every other method; ConfigureAwait(false) lets the
            // continuation run without the captured context.
            var response = await Client.TryRequest<TCredentials, AuthenticationResult>(service, credentials, null, true).ConfigureAwait(false);

            // A failed call surfaces as ApplicationException rather than as an empty
            // AuthenticationResult.
            ValidateResponseStatus(response.Status, "Could not authenticate user on Controller.");
            
            return response.Data;
        }

        public async Task<bool> UserIsJobOwner(string username,Guid jobGuid)
        {
            // The payload is an anonymous object whose property names, username and jobGuid, are
            // taken from the variables.
            var response = await Client.TryRequest<object, bool>("JobService.userIsJobOwner", new { username, jobGuid}, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, $"Could not get information whether user: {username} is job owner of job: {jobGuid} on Controller.");

            return response.Data;
        }

        /// <summary>
        /// The bool comes from the reply; a failed call throws with the same message as
        /// Authenticate.
        /// </summary>
        public async Task<bool> CheckUserName(string username)
        {
            var response = await Client.TryRequest<string, bool>("UserService.checkUserExists", username, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, "Could not authenticate user on Controller.");

            return response.Data;
        }

        public async Task<BillingCode[]> LoadRootBillingCodes(BillingCodeRequest billingCodeRequest)
        {
            // billingCodeRequest is dereferenced here for logging, so a null request throws before
            // anything is sent.
            logger.Debug("Loading root billing codes for user [" + billingCodeRequest.UserName + "] from Controller.");

            var response = await Client.TryRequest<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRootBillingCodes", billingCodeRequest, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, "Could not load root billing code from Controller.");

            return response.Data;
        }

        public async Task<BillingCode[]> LoadRecentlyUsedBillingCodes(BillingCodeRequest billingCodeRequest)
        {
            logger.Debug("Loading recent billing codes for user [" + billingCodeRequest.UserName + "].");

            var response = await Client.TryRequest<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRecentlyUsedBillingCodes", billingCodeRequest, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, "Could not load recent billing codes from Controller.");

            return response.Data;
        }

        public async Task<BillingCode[]> SearchBillingCodes(BillingCodeSearchRequest billingCodeSearchRequest)
        {
            // Both the user name and the search pattern are written to the debug log.
            logger.Debug("Searching billing codes for user [" + billingCodeSearchRequest.UserName + "] matching patern [" + billingCodeSearchRequest.SearchPattern + "].");

            var response = await Client.TryRequest<BillingCodeSearchRequest, BillingCode[]>("BillingCodeService.searchBillingCodes", billingCodeSearchRequest, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, "Could not search for billing codes on Controller.");

            return response.Data;
        }

        public async Task<BillingCode> LoadBillingCode(BillingCodeRequest billingCodeRequest)
        {
            logger.Debug($"Loading billing code by id [{billingCodeRequest.Id}] for user [{billingCodeRequest.UserName}] from Controller.");

            // Unlike the three list loaders, this returns a single BillingCode chosen by the
            // request's Id.
            var response = await Client.TryRequest<BillingCodeRequest, BillingCode>("BillingCodeService.loadBillingCodeById", billingCodeRequest, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, "Could not load billing code from Controller.");

            return response.Data;
        }

        public async Task<bool> SelectBillingCode(BillingCodeRequest billingCodeRequest)
        {
            logger.Debug($"Selecting billing code [{billingCodeRequest.Id}] for user [{billingCodeRequest.UserName}] in Controller.");

            // The returned bool is the controller's reply; a transport failure throws instead of
            // returning false.
            var response = await Client.TryRequest<BillingCodeRequest, bool>("BillingCodeService.selectBillingCode", billingCodeRequest, null, true).ConfigureAwait(false);

            ValidateResponseStatus(response.Status, "Could not select billing code on Controller.");

            return response.Data;
        }

        /// <summary>
        /// Any value other than Succeeded, whether Failed, CouldNotSend, CouldNotReply or an
        /// undefined cast value, becomes an ApplicationException carrying only the caller's
        /// message, so the status itself is not reported.
        /// </summary>
        private void ValidateResponseStatus(ResponseStatus responseStatus, string errorMessage)
        {
            if (responseStatus != ResponseStatus.Succeeded)
            {
                throw new ApplicationException(errorMessage);
            }
        }
    }
}
