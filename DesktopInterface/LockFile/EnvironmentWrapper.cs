/*
 * Returns special folder paths from Environment behind IEnvironmentWrapper.
 */
using System;

namespace DesktopInterface.LockFile
{
	internal class EnvironmentWrapper : IEnvironmentWrapper
	{
		public string GetFolderPath(Environment.SpecialFolder folder)
		{
			return Environment.GetFolderPath(folder);
		}
	}
}
