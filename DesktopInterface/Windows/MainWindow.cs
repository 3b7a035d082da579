using System.Windows;
using System.Windows.Controls;
using Configuration;
using LocalizedResources = Localization.Properties.Resources;

namespace DesktopInterface.Windows
{
    /// <summary>
    /// The window every dialog of the Desktop Interface is shown in; the view is its MainContentControl's content.
    /// </summary>
    public class MainWindow : Window
    {
        public MainWindow(UserControl content, IConfiguration configuration)
            : this(content, configuration, LocalizedResources.ApplicationTitle.ReplaceProductName(configuration.Brand))
        {
        }

        public MainWindow(UserControl content, IConfiguration configuration, string title)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            MainContentControl = new ContentControl { Content = content, Margin = new Thickness(12) };
            Content = MainContentControl;
        }

        public ContentControl MainContentControl { get; }
    }
}
