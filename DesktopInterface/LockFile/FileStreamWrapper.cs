/*
 * Opens a FileStream with the given mode, access, sharing and options, always using a 4096-byte
 * buffer.
 */
using System.IO;

namespace DesktopInterface.LockFile
{
	internal class FileStreamWrapper : IFileStreamWrapper
	{
		private const int bufferSize = 4096;
		public FileStream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
		{
			return new FileStream(path, mode, access, share, bufferSize, options);
		}
	}
}
