/*
 * An immutable result: the constructor sets a status of Ok or Invalid together with the user's id
 * and name.
 */
namespace RemoteProxies
{
    /// <summary>
    /// The Controller's answer to an authentication.
    /// </summary>
    public class AuthenticationResult
    {
        public AuthenticationResult(AuthenticationStatus status, long id, string userName)
        {
            Status = status;
            Id = id;
            UserName = userName;
        }

        public AuthenticationStatus Status { get; }

        public long Id { get; }

        public string UserName { get; }
    }

    public enum AuthenticationStatus
    {
        Ok,
        Invalid
    }
}
