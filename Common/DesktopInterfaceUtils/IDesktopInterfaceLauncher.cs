using System.Threading.Tasks;

namespace DesktopInterfaceUtils
{
    /// <summary>
    /// The returned task may already be complete when the launch runs synchronously.
    /// </summary>
    public interface IDesktopInterfaceLauncher
    {
        /// <summary>
        /// Starts the Desktop Interface with the given command-line arguments (null for none); with onlyIfNotRunning,
        /// not while the one started before still runs.
        /// </summary>
        Task LaunchDesktopInterfaces(string arguments, bool onlyIfNotRunning);
    }
}
