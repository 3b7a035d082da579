using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Common
{
    public static class ExternalProcess
    {
        /// <summary>
        /// Starts the process, feeds its standard input and closes it before returning; an IOException of the feeding
        /// (the process stopped reading) comes out of Run. Executing completes when the process exits.
        /// </summary>
        public static ExternalProcessExecution Run(string fileName, string arguments, Func<BinaryWriter, Task> feedStandardInput)
        {
            var exited = new TaskCompletionSource<ExternalProcessResult>();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true
                },
                EnableRaisingEvents = true
            };
            // Attached before Start, so an exit right after starting still completes Executing.
            process.Exited += (sender, args) => exited.TrySetResult(new ExternalProcessResult(process.ExitCode));
            process.Start();

            var execution = new ExternalProcessExecution(process, exited.Task);
            // Disposing the writer closes standard input, which tells the process its input has
            // ended.
            using (var standardInput = new BinaryWriter(process.StandardInput.BaseStream))
            {
                // Blocks the caller until feeding completes.
                feedStandardInput(standardInput).GetAwaiter().GetResult();
            }
            return execution;
        }
    }
}
