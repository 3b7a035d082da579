using Contracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
    /// <summary>
    /// Server cache holds Devices temporarily, to prevent frequent requests to servers.
    /// </summary>
    public interface IServerCache
    {
        /// <summary>
        /// Store the list of devices to the cache, together with a method to use to retrieve new data and the expiry.
        /// </summary>
        /// <param name="getDevices">Func to use when updating cached devices</param>
        /// <param name="expiry">Cache data expiry</param>
        void InitializesDevices(Func<Task<List<Device>>> getDevices, TimeSpan expiry);

        /// <summary>
        /// List of Controller Ips (ends with : + Controller port)
        /// </summary>
        string[] ControllerIps { get; set; }

        /// <summary>
        /// Get a list of devices from cache or update the cache
        /// </summary>
        /// <returns>List of cached devices, or empty list if nothing is there, never returns null</returns>
        Task<List<Device>> GetDevices();
    }
}
