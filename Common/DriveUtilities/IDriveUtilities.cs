/*
 * Reads the free bytes available on the drive that holds a given path.
 */
namespace DriveUtilities
{
    public interface IDriveUtilities
    {
        long GetAvailableFreeSpace(string path);
    }
}
