/*
 * Abstraction over looking up the paths of special folders.
 */
using System;

namespace DesktopInterface.LockFile
{
	internal interface IEnvironmentWrapper
	{
		string GetFolderPath(Environment.SpecialFolder folder);
	}
}
