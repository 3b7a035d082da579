using System;
using System.Windows;
using System.Windows.Controls;
using Contracts;
using LocalizedResources = Localization.Properties.Resources;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// Shows the message of a window notification; the window closes on OK or after the timeout.
    /// </summary>
    public class NotificationControl : UserControl
    {
        /// <summary>
        /// The window closes either when the user presses OK or when the timeout runs out,
        /// whichever happens first.
        /// </summary>
        public NotificationControl(WindowNotification windowNotification, TimeSpan timeout)
        {
            var ok = new Button { Content = LocalizedResources.Button_Ok, IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // GetWindow returns null while the control is not inside a window, so a click at that
            // point does nothing.
            ok.Click += (sender, args) => Window.GetWindow(this)?.Close();

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = windowNotification.Message, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
            panel.Children.Add(ok);
            Content = panel;

            // The countdown starts on Loaded, when the control is in its window, and not when it
            // is constructed.
            Loaded += (sender, args) => DialogParts.CloseAfter(this, timeout);
        }
    }
}
