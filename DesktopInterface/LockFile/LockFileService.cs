/*
 * Opens a lock file exclusively, so only one holder at a time can own it. The returned stream is
 * the lock, and the file is deleted when that stream is closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using NLog;

namespace DesktopInterface.LockFile
{
	internal class LockFileService : ILockFileService
	{
		private readonly IFileStreamWrapper fileStreamWrapper;
		private readonly Logger logger = LogManager.GetCurrentClassLogger();

		public LockFileService(IFileStreamWrapper fileStreamWrapper)
		{
			this.fileStreamWrapper = fileStreamWrapper;
		}

		public FileStream CreateLock(string lockPath)
		{
			// Null or empty paths are rejected with ArgumentException before any file access.
			if (string.IsNullOrEmpty(lockPath))
			{
				throw new ArgumentException("Lock path cannot be empty.");
			}

			var pid = Process.GetCurrentProcess().Id;
			try
			{
				// FileShare.None makes any second open of the same path fail while this stream
				// stays open. DeleteOnClose removes the file once the holder disposes the stream.
				var stream = fileStreamWrapper.CreateFileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, FileOptions.DeleteOnClose);
				logger.Debug($"Access lock on file [{lockPath}] for PID [{pid}] successfully obtained.");

				return stream;
			}
			catch (IOException e)
			{
				// An IOException, such as the file already being held elsewhere, yields null
				// instead of throwing; other exceptions propagate.
				logger.Error(e, $"Unable to access lock file [{lockPath}] for PID [{pid}].");
				return null;
			}
		}
	}
}
