/*
 * An Application subclass that adds nothing to Application.
 */
using System.Windows;

namespace DesktopInterface.Windows
{
    public class WpfApplication : Application
    {
    }
}
