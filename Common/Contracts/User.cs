/*
 * A user by account name and display name, with a text form showing both.
 */
namespace Contracts
{
    public class User
    {
        public User(string userName, string displayName)
        {
            UserName = userName;
            DisplayName = displayName;
        }

        public string UserName { get; }

        public string DisplayName { get; }

        public override string ToString()
        {
            return $"UserName [{UserName}], display name [{DisplayName}]";
        }
    }
}
