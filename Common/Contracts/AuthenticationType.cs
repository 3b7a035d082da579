/*
 * Two ways a user authenticates: by card or by password.
 */
namespace Contracts
{
    public enum AuthenticationType
    {
        Card,
        Password
    }
}
