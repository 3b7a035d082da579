using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Configuration;
using Contracts;
using LocalizedResources = Localization.Properties.Resources;
using NLog;
using RemoteProxies;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// Asks for a user name and password, or a card number, and authenticates them through the spooler.
    /// </summary>
    public class AuthenticationControl : UserControl
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        readonly IUserServer userServer;
        readonly AuthenticationType authenticationType;
        readonly TextBox userNameBox = new TextBox { MinWidth = 240 };
        readonly PasswordBox secretBox = new PasswordBox { MinWidth = 240 };
        readonly TextBlock errorText = new TextBlock { Foreground = Brushes.Red };

        public AuthenticationControl(IUserServer userServer, AuthenticationType authenticationType, IConfiguration configuration)
        {
            this.userServer = userServer;
            this.authenticationType = authenticationType;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = LocalizedResources.AuthenticationControl_Prompt.ReplaceProductName(configuration.Brand) });
            if (authenticationType == AuthenticationType.Password)
            {
                panel.Children.Add(new Label { Content = LocalizedResources.AuthenticationControl_UserName });
                panel.Children.Add(userNameBox);
                panel.Children.Add(new Label { Content = LocalizedResources.AuthenticationControl_Password });
            }
            else
            {
                panel.Children.Add(new Label { Content = LocalizedResources.AuthenticationControl_CardNumber });
            }
            panel.Children.Add(secretBox);
            panel.Children.Add(errorText);
            panel.Children.Add(DialogParts.Buttons(SignIn));
            Content = panel;
        }

        public string UserName { get; private set; }

        async void SignIn()
        {
            try
            {
                var result = authenticationType == AuthenticationType.Password
                    ? await userServer.Authenticate("AuthenticationService.AuthenticateUserByUsernameAndPassword", new UserCredentials { UserName = userNameBox.Text, Password = secretBox.Password }, false)
                    : await userServer.Authenticate("AuthenticationService.AuthenticateByCardNumber", new UserCredentials { CardNumber = secretBox.Password }, false);
                if (result?.Status == AuthenticationStatus.Ok)
                {
                    UserName = result.UserName;
                    Window.GetWindow(this).DialogResult = true;
                    return;
                }
            }
            catch (Exception exception)
            {
                logger.Warn(exception, "Authentication failed.");
            }

            errorText.Text = LocalizedResources.AuthenticationControl_Failed;
        }
    }
}
