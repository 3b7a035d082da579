/*
 * Caches the device list returned by a loader set through InitializesDevices, which must be called
 * before GetDevices. One semaphore serialises lookups, so concurrent callers wait while one
 * reloads and then see the fresh list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using NLog;

namespace RemoteProxies
{
    public class ServerCache : IServerCache
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private List<Device> devices = new List<Device>();
        private readonly SemaphoreSlim deviceCacheLock = new SemaphoreSlim(1);
        private Func<Task<List<Device>>> getDevices;
        private TimeSpan devicesExpiry;
        /// <summary>
        /// MinValue makes the first GetDevices call load, whatever the expiry.
        /// </summary>
        private DateTime devicesLastLoaded = DateTime.MinValue;

        /// <inheritdoc cref="IServerCache.ControllerIps"/>
        public string[] ControllerIps { get; set; }

        /// <inheritdoc cref="IServerCache.InitializesDevices(Func{Task{List{Device}}}, TimeSpan)"/>
        public void InitializesDevices(Func<Task<List<Device>>> getDevices, TimeSpan expiry)
        {
            this.getDevices = getDevices;
            devicesExpiry = expiry;
        }

        /// <inheritdoc cref="IServerCache.GetDevices"/>
        public async Task<List<Device>> GetDevices()
        {
            await deviceCacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // With a 5 minute expiry and a load at 10:00, a call at 10:04 returns the cache
                // and one at 10:05 reloads; a zero expiry reloads on every call.
                if (DateTime.Now - devicesLastLoaded >= devicesExpiry)
                {
                    logger.Debug($"Devices cache has expired, getting new Devices from the server.");
                    var loadedDevices = await getDevices().ConfigureAwait(false);
                    // A null result keeps the old list and timestamp, so the next call tries
                    // again.
                    if (loadedDevices != null)
                    {
                        devices = loadedDevices;
                        devicesLastLoaded = DateTime.Now;
                    }
                }
            }
            finally
            {
                deviceCacheLock.Release();
            }
            return devices;
        }
    }
}
