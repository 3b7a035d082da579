/*
 * Holds a started process together with the task that completes with its exit result.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Common
{
    public class ExternalProcessExecution
    {
        public ExternalProcessExecution(Process process, Task<ExternalProcessResult> executing)
        {
            Process = process;
            Executing = executing;
        }

        public Process Process { get; }

        public Task<ExternalProcessResult> Executing { get; }
    }
}
