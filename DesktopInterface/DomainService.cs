/*
 * Returns the UPN of the current account, read from AD through UserPrincipal.Current.
 */
using System.DirectoryServices.AccountManagement;

namespace DesktopInterface
{
    public class DomainService : IDomainService
    {
        public string GetUserPrincipalName()
        {
            var user = UserPrincipal.Current;
            
            return user.UserPrincipalName;
        }     
    }
}
