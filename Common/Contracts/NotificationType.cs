/*
 * Notification kinds; Info is another name for Information, both with value 0.
 */
namespace Contracts
{
    public enum NotificationType
    {
        Information,
        Info = Information
    }
}
