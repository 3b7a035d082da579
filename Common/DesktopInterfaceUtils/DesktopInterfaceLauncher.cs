/*
 * Starts the Desktop Interface process and keeps the last started Process so a later call can skip
 * starting while it still runs. The setting is read on every call, a lock serializes callers, and
 * failures are logged rather than thrown, so the returned task is always already completed.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace DesktopInterfaceUtils
{
    /// <summary>
    /// Starts the Desktop Interface executable named by the setting desktopInterfacePath (relative to the working
    /// directory); without the setting nothing is started.
    /// </summary>
    public class DesktopInterfaceLauncher : IDesktopInterfaceLauncher
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly object sync = new object();
        /// <summary>
        /// The process from the last successful start, or null before any; read and written only
        /// under sync.
        /// </summary>
        private Process started;

        public Task LaunchDesktopInterfaces(string arguments, bool onlyIfNotRunning)
        {
            var path = ConfigurationManager.AppSettings["desktopInterfacePath"];
            if (string.IsNullOrEmpty(path))
            {
                logger.Debug("No Desktop Interface to launch, the setting desktopInterfacePath is empty.");
                return Task.CompletedTask;
            }

            lock (sync)
            {
                // Without onlyIfNotRunning a new instance starts even while one runs, and only the
                // newest is tracked.
                if (onlyIfNotRunning && started != null && !started.HasExited)
                {
                    logger.Debug("The Desktop Interface launched before is still running.");
                    return Task.CompletedTask;
                }

                try
                {
                    logger.Info($"Launching Desktop Interface [{path}].");
                    // If Process.Start throws, the assignment is skipped and the earlier process
                    // stays tracked; disposing the old Process object releases its handle but
                    // leaves that process running.
                    var previous = started;
                    // Path.GetFullPath resolves the setting against the current working directory;
                    // null arguments become an empty command line.
                    started = Process.Start(new ProcessStartInfo(Path.GetFullPath(path), arguments ?? "") { UseShellExecute = false });
                    previous?.Dispose();
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Desktop Interface [{path}] could not be launched.");
                }
            }

            return Task.CompletedTask;
        }
    }
}
