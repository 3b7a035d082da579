using System.Drawing;
using System.Windows.Forms;
using Configuration;
using Contracts;
using Localization.Properties;
using RemoteProxies;

namespace DesktopInterface
{
    /// <summary>
    /// The tray icon: its menu shows the spooler service's status and the current location; notifications are balloon tips.
    /// </summary>
    public class WinFormsTrayApp : ITrayApp
    {
        const int notificationTimeout = 5000;

        readonly NotifyIcon notifyIcon;

        public WinFormsTrayApp(string title, ILocationConfiguration locationConfiguration, IReceiveConfiguration receiveConfiguration, IConfiguration configuration,
            ICommunicationClient communicationClient, FlexiSpoolerServiceMonitor flexiSpoolerServiceMonitor, UsernameService usernameService)
        {
            var statusItem = new ToolStripMenuItem { Enabled = false };
            var locationItem = new ToolStripMenuItem { Enabled = false };
            var menu = new ContextMenuStrip();
            menu.Items.Add(statusItem);
            menu.Items.Add(locationItem);
            menu.Opening += (sender, args) =>
            {
                statusItem.Text = string.Format(Resources.TrayMenu_ServiceStatus, flexiSpoolerServiceMonitor.LocalizedStatus).ReplaceProductName(configuration.Brand);
                locationItem.Text = string.Format(Resources.TrayMenu_Location, locationConfiguration.Current?.Name);
            };

            notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = title,
                ContextMenuStrip = menu,
                Visible = true
            };
        }

        public void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Information)
        {
            notifyIcon.ShowBalloonTip(notificationTimeout, title, message, ToolTipIcon.Info);
        }
    }
}
