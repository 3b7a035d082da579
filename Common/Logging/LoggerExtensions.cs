/*
 * Adds logger helpers. One logs an error and can then write a full-memory dump of the current
 * process into a Dumps folder under the application base directory. The other logs runtime, OS,
 * bitness and culture details. The dump goes through the native dbghelp MiniDumpWriteDump call,
 * and a failed dump is logged as a warning and not rethrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NLog
{
    /// <summary>
    /// Logger extensions of the product; in namespace NLog so that every file using a logger sees them.
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Includes all accessible process memory, so a dump can be as large as the process's
        /// memory use.
        /// </summary>
        private const int MiniDumpWithFullMemory = 2;

        public static void ErrorWithDump(this ILogger logger, Exception exception, string message, bool dumpMemory)
        {
            logger.Error(exception, message);
            // The error is logged first, so it is recorded even when the dump fails.
            if (dumpMemory)
            {
                WriteMemoryDump(logger);
            }
        }

        public static void LogDotNetEnvironment(this ILogger logger)
        {
            logger.Info($"Runtime [{RuntimeInformation.FrameworkDescription}], CLR [{Environment.Version}], " +
                        $"OS [{Environment.OSVersion}], 64-bit OS [{Environment.Is64BitOperatingSystem}], 64-bit process [{Environment.Is64BitProcess}], " +
                        $"culture [{CultureInfo.CurrentCulture.Name}], UI culture [{CultureInfo.CurrentUICulture.Name}].");
        }

        private static void WriteMemoryDump(ILogger logger)
        {
            string path = null;
            try
            {
                var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dumps");
                Directory.CreateDirectory(directory);
                using (var process = Process.GetCurrentProcess())
                {
                    // The name joins process name, id and local time to the second;
                    // FileMode.Create replaces a file of the same name.
                    path = Path.Combine(directory, $"{process.ProcessName}_{process.Id}_{DateTime.Now:yyyyMMdd_HHmmss}.dmp");
                    using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        // MiniDumpWriteDump returns false on failure instead of throwing, hence
                        // the explicit check.
                        if (!MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle, MiniDumpWithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                        {
                            throw new IOException($"MiniDumpWriteDump failed with error [{Marshal.GetLastWin32Error()}].");
                        }
                    }
                }
                logger.Info($"Memory dump written to [{path}].");
            }
            catch (Exception e)
            {
                logger.Warn(e, "Memory dump could not be written.");
                // path is set only once the directory exists and the name is built, so a partial
                // or empty dump file is removed; File.Delete does nothing when the file was never
                // created.
                if (path != null)
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// SetLastError makes the native error code readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile, int dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
    }
}
