/*
 * Records only whether a process exited with code zero.
 */
namespace Common
{
    public class ExternalProcessResult
    {
        public ExternalProcessResult(int exitCode)
        {
            IsSuccess = exitCode == 0;
        }

        public bool IsSuccess { get; }
    }
}
