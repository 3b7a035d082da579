/*
 * Caches the free space of a path's drive, which a timer refreshes and any thread can read without
 * locking. The constructor measures once synchronously, so GetFreeBytes has a real value before
 * the first tick. The timer then repeats the check every interval, and Dispose stops it.
 */
using System;
using System.Threading;
using NLog;

namespace DriveUtilities
{
    /// <summary>
    /// Keeps the free space of the job store drive, read again every checkIntervalSeconds.
    /// </summary>
    public class SpaceChecker : ISpaceChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string path;
        private readonly IDriveUtilities driveUtilities;
        private readonly long minimumFreeBytes;
        private readonly Timer timer;
        private long freeBytes;

        public SpaceChecker(int checkIntervalSeconds, string path, IDriveUtilities driveUtilities, long minimumFreeBytes)
        {
            this.path = path;
            this.driveUtilities = driveUtilities;
            this.minimumFreeBytes = minimumFreeBytes;
            // Without this first call, freeBytes would stay zero until the first timer tick.
            Check(null);
            var interval = TimeSpan.FromSeconds(checkIntervalSeconds);
            timer = new Timer(Check, null, interval, interval);
        }

        private void Check(object state)
        {
            try
            {
                var free = driveUtilities.GetAvailableFreeSpace(path);
                // Interlocked keeps the 64-bit write atomic against reads on other threads, in
                // 32-bit processes too.
                Interlocked.Exchange(ref freeBytes, free);
                if (free < minimumFreeBytes)
                {
                    logger.Warn($"Free space [{free}] bytes on the drive of [{path}] is below [{minimumFreeBytes}] bytes.");
                }
            }
            catch (Exception e)
            {
                // A failed read keeps the last known value, and the exception does not reach the
                // timer thread.
                logger.Error(e, $"Free space of [{path}] can't be read.");
            }
        }

        public long GetFreeBytes() => Interlocked.Read(ref freeBytes);

        public void Dispose() => timer.Dispose();
    }
}
