using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DesktopInterface.Utils
{
    /// <summary>
    /// Runs a program and hands back its trimmed standard output; ExternalProcessException when it can't be started,
    /// fails or runs past the timeout.
    /// </summary>
    public class ExternalProcess : IExternalProcess
    {
        static readonly TimeSpan defaultTimeout = TimeSpan.FromSeconds(10);

        public async Task<string> RunProcessAndReadOutput(string filename, string arguments = "", TimeSpan? timeout = null)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(filename, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                }
            };

            try
            {
                process.Start();
            }
            catch (Win32Exception exception)
            {
                throw new ExternalProcessException($"Process [{filename}] could not be started.", exception);
            }

            using (process)
            {
                var reading = process.StandardOutput.ReadToEndAsync();
                if (await Task.WhenAny(reading, Task.Delay(timeout ?? defaultTimeout)).ConfigureAwait(false) != reading)
                {
                    process.Kill();
                    throw new ExternalProcessException($"Process [{filename}] did not finish in time.");
                }

                var output = await reading.ConfigureAwait(false);
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new ExternalProcessException($"Process [{filename}] failed with exit code [{process.ExitCode}].");
                }

                return output.Trim();
            }
        }
    }
}
