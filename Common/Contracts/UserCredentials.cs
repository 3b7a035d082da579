/*
 * Sign-in data for a user: card number, user name and password.
 */
namespace Contracts
{
    public class UserCredentials
    {
        public string CardNumber { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// The password is left out of the text form.
        /// </summary>
        public override string ToString()
        {
            return $"UserName [{UserName}], CardNumber [{CardNumber}]";
        }
    }
}
