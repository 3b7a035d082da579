/*
 * Returns the user name in a requested format. For each call it creates a matching
 * IUserNameService through the factory and releases it afterwards.
 */
using System;
using System.Threading.Tasks;
using Configuration;
using NLog;

namespace DesktopInterface
{
    public class UsernameService
    {
        readonly Logger logger = LogManager.GetCurrentClassLogger();
        readonly IUserNameServiceFactory userNameServiceFactory;

        public UsernameService(IUserNameServiceFactory userNameServiceFactory)
        {
            this.userNameServiceFactory = userNameServiceFactory;
        }

        public async Task<string> GetUsername(UserNameFormat format)
        {
            var usernameService = userNameServiceFactory.Create(format);
            try
            {
                return await usernameService.GetUsername().ConfigureAwait(false);
            }
            catch (UsernameException usernameException)
            {
                // Only UsernameException is logged before being rethrown; other exceptions pass
                // through unlogged.
                logger.Error($"Error while retrieving username in format [{format}]", usernameException);
                throw;
            }
            finally
            {
                // Runs on success and on any exception, so every created service is handed back to
                // the factory.
                userNameServiceFactory.Release(usernameService);
            }
        }
    }
}
