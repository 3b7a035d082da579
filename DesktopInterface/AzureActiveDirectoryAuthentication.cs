/*
 * Obtains an Azure AD (ADAL) token and turns it into an HTTP authorization header value.
 * GetAuthenticationToken first makes sure the stored AuthenticationContext matches the configured
 * authority. It then tries a silent acquisition for the logged-on user's UPN and falls back to an
 * interactive attempt when that fails or no UPN is known. AcquireToken blocks on the ADAL call, so
 * the returned task is already complete.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using Contracts;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using NLog;

namespace DesktopInterface
{
    public class AzureActiveDirectoryAuthentication : IHttpAuthentication
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created by EnsureAuthenticationContext and replaced only when the configured authority
        /// changes.
        /// </summary>
        AuthenticationContext authenticationContext;

        public async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration)
        {
            EnsureAuthenticationContext(configuration);
            AuthenticationResult authenticationResult;

            var userPrincipalName = GetUserPrincipalName();
            if (!string.IsNullOrEmpty(userPrincipalName))
            {
                // RequiredDisplayableId ties the request to this UPN. With PromptBehavior.Never
                // the call can only succeed without user interaction; if interaction is needed,
                // ADAL throws and the catch below prompts instead.
                var userIdentifier = new UserIdentifier(userPrincipalName, UserIdentifierType.RequiredDisplayableId);
                try
                {
                    authenticationResult = AcquireToken(configuration, PromptBehavior.Never, userIdentifier);
                }
                catch (AdalException)
                {
                    logger.Debug($"Unable to acquire token for [{userPrincipalName}] without prompt for authentication. Opening authentication window.");

                    authenticationResult = AcquireToken(configuration, PromptBehavior.Auto);
                }
            }
            else
            {
                authenticationResult = AcquireToken(configuration, PromptBehavior.Auto);
            }

            // A null result yields a null header rather than an exception.
            return authenticationResult?.CreateAuthorizationHeader();
        }

        /// <summary>
        /// Returns null instead of throwing when the AD lookup fails for any reason, which sends
        /// the caller straight to the interactive path.
        /// </summary>
        string GetUserPrincipalName()
        {
            try
            {   
                var userPrincipalName = UserPrincipal.Current.UserPrincipalName;
                logger.Debug($"Obtained UserPrincipalName [{userPrincipalName}] of logged user from AD.");
                return userPrincipalName;
            }
            catch (Exception)
            {
                logger.Debug("Unable to obtain UserPrincipalName from AD.");
                return null;
            }
        }

        void EnsureAuthenticationContext(HttpAuthenticationConfiguration configuration)
        {
            // Trailing slashes are ignored, so an authority that differs from the configured one
            // only by a final '/' keeps the existing context.
            if (authenticationContext == null || authenticationContext.Authority.TrimEnd('/') != configuration["AzureActiveDirectoryAuthorizationEndpoint"].TrimEnd('/'))
            {
                authenticationContext = new(configuration["AzureActiveDirectoryAuthorizationEndpoint"]);
            }
        }

        /// <summary>
        /// Both branches read the resource, client id and redirect URI from configuration, and the
        /// user identifier is passed only when given. The calling thread waits until ADAL finishes.
        /// </summary>
        AuthenticationResult AcquireToken(HttpAuthenticationConfiguration configuration, PromptBehavior promptBehavior, UserIdentifier userIdentifier = null)
        {
            if (userIdentifier != null)
            {
                return authenticationContext.AcquireTokenAsync(configuration["AzureApplicationIdUri"], configuration["AzureNativeClientId"], new(configuration["AzureNativeClientRedirectUri"]), new PlatformParameters(promptBehavior), userIdentifier).GetAwaiter().GetResult();
            }

            return authenticationContext.AcquireTokenAsync(configuration["AzureApplicationIdUri"], configuration["AzureNativeClientId"], new(configuration["AzureNativeClientRedirectUri"]), new PlatformParameters(promptBehavior)).GetAwaiter().GetResult();
        }
    }
}
