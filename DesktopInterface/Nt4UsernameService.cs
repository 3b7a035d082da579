using System;
using System.Security;
using System.Threading.Tasks;

namespace DesktopInterface
{
    public class Nt4UsernameService : IUserNameService
    {
        public virtual Task<string> GetUsername()
        {
            try
            {
                return Task.FromResult($"{Environment.UserDomainName}\\{Environment.UserName}");
            }
            catch(InvalidOperationException exception)
            {
                // Callers only need to handle UsernameException; the original exception stays as
                // the inner one.
                throw new UsernameException("Cannot get user domain name.", exception);
            }
        }
    }
}
