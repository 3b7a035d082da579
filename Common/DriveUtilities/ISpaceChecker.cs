/*
 * Contracts for a disposable free-space reader and a factory that creates it with its check
 * settings and releases it.
 */
using System;

namespace DriveUtilities
{
    public interface ISpaceChecker : IDisposable
    {
        long GetFreeBytes();
    }

    public interface ISpaceCheckerFactory
    {
        ISpaceChecker Create(int checkIntervalSeconds, string path, IDriveUtilities driveUtilities, long minimumFreeBytes);
        void Release(ISpaceChecker spaceChecker);
    }
}
