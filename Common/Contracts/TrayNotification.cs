/*
 * A notification for one user with title, message and kind, all fixed at construction, and a text
 * form listing all four.
 */
namespace Contracts
{
    public class TrayNotification
    {
        public TrayNotification(string title, string message, string userName, NotificationType type)
        {
            Title = title;
            Message = message;
            UserName = userName;
            Type = type;
        }

        public string Title { get; }

        public string Message { get; }

        public string UserName { get; }

        public NotificationType Type { get; }

        public override string ToString()
        {
            return $"Title [{Title}], message [{Message}], user [{UserName}], type [{Type}]";
        }
    }
}
