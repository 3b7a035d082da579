/*
 * Static holder for the Windsor container, assigned in Ui.BootstrapContainer before the installers
 * run.
 */
namespace DesktopInterface
{
    public static class IoCContainer
    {
        public static Castle.Windsor.IWindsorContainer Container { get; set; }
    }
}
