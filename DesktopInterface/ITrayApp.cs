/*
 * Shows a tray notification with a title, a message and a type, defaulting to information.
 */
using Contracts;

namespace DesktopInterface
{
	public interface ITrayApp
	{
		void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Information);
	}
}
