/*
 * Takes a lock on the file at a path and returns its open stream.
 */
using System.IO;

namespace DesktopInterface.LockFile
{
	internal interface ILockFileService
	{
		FileStream CreateLock(string lockPath);
	}
}
