/*
 * Passes directory existence checks and creation straight to System.IO.Directory behind
 * IDirectoryWrapper.
 */
using System.IO;

namespace DesktopInterface.LockFile
{
	internal class DirectoryWrapper : IDirectoryWrapper
	{
		public bool Exists(string directory)
		{
			return Directory.Exists(directory);
		}

		public void CreateDirectory(string directory)
		{
			Directory.CreateDirectory(directory);
		}
	}
}
