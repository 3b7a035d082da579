/*
 * Reads the free space available to the caller on the drive that holds a path, matching the path's
 * full form against the root directory of every drive.
 */
using System.IO;

namespace DriveUtilities
{
    /// <summary>
    /// Reads the free space of the drive that holds a path.
    /// </summary>
    public class DriveSpace : IDriveUtilities
    {
        public long GetAvailableFreeSpace(string path)
        {
            var fullPath = Path.GetFullPath(path);
            DriveInfo best = null;
            foreach (var drive in DriveInfo.GetDrives())
            {
                var root = drive.RootDirectory.FullName;
                // The longest matching root wins, so a volume mounted under a folder of C:\ beats
                // C:\ itself for paths inside that folder.
                if (fullPath.StartsWith(root) && (best == null || root.Length > best.RootDirectory.FullName.Length))
                {
                    best = drive;
                }
            }

            return (best ?? new DriveInfo(fullPath)).AvailableFreeSpace;
        }
    }
}
