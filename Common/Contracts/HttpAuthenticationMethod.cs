/*
 * Authentication methods for HTTP; the only one listed is Azure Active Directory.
 */
namespace Contracts
{
    public enum HttpAuthenticationMethod
    {
        AzureActiveDirectory
    }
}
