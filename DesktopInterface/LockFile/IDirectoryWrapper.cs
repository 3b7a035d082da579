/*
 * Abstraction over checking whether a directory exists and creating it.
 */
namespace DesktopInterface.LockFile
{
	internal interface IDirectoryWrapper
	{
		bool Exists(string directory);

		void CreateDirectory(string directory);
	}
}
