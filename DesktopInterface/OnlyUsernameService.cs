/*
 * Returns the bare Windows user name, without domain, as a completed task.
 */
using System;
using System.Threading.Tasks;

namespace DesktopInterface
{
    public class OnlyUsernameService : IUserNameService
    {
        public virtual Task<string> GetUsername() => Task.FromResult(Environment.UserName);
    }
}
