/*
 * Builds the per-user lock file path in a fixed subfolder of the user's profile directory,
 * creating the folder if needed. It then asks the lock service for an exclusive lock on that path.
 * Because the path depends on the profile, each user gets a separate lock, and a second request
 * for the same user gets null while the first stream is open.
 */
using System;
using System.IO;

namespace DesktopInterface.LockFile
{
	internal class SingleUserInstanceLockFileService
	{
		internal const string SafeQDirectory = ".safeq6";
		internal const string LockFileName = "TorleTecSafeQDesktopInterface.lock";

		private readonly ILockFileService lockFileService;
		private readonly IEnvironmentWrapper environmentWrapper;
		private readonly IDirectoryWrapper directoryWrapper;

		public SingleUserInstanceLockFileService(
			ILockFileService lockFileService,
			IDirectoryWrapper directoryWrapper,
			IEnvironmentWrapper environmentWrapper)
		{
			this.lockFileService = lockFileService;
			this.directoryWrapper = directoryWrapper;
			this.environmentWrapper = environmentWrapper;
		}

		public FileStream CreateLock()
		{
			var safeqProfileDirectory = FindSafeQUserProfileDirectory();
			// The folder must exist before the file stream can create the lock file inside it.
			if (!directoryWrapper.Exists(safeqProfileDirectory))
			{
				directoryWrapper.CreateDirectory(safeqProfileDirectory);
			}

			var lockFilePath = Path.Combine(safeqProfileDirectory, LockFileName);

			return lockFileService.CreateLock(lockFilePath);
		}

		private string FindSafeQUserProfileDirectory()
		{
			var localProfileDirectory = environmentWrapper.GetFolderPath(Environment.SpecialFolder.UserProfile);
			return Path.Combine(localProfileDirectory, SafeQDirectory);
		}
	}
}
