/*
 * Runs an external program with optional arguments and an optional timeout and returns its output
 * as a string.
 */
using System;
using System.Threading.Tasks;

namespace DesktopInterface.Utils
{
	public interface IExternalProcess
	{
		Task<string> RunProcessAndReadOutput(string filename, string arguments = "", TimeSpan? timeout = null);
	}
}
