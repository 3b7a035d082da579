/*
 * Abstraction over opening a FileStream with explicit sharing and options.
 */
using System.IO;

namespace DesktopInterface.LockFile
{
	internal interface IFileStreamWrapper
	{
		FileStream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options);
	}
}
