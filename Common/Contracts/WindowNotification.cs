/*
 * A window message shown to a user, with a text form listing both.
 */
namespace Contracts
{
    public class WindowNotification
    {
        public string Message { get; set; }

        public string Username { get; set; }

        public override string ToString()
        {
            return $"Message [{Message}], user [{Username}]";
        }
    }
}
