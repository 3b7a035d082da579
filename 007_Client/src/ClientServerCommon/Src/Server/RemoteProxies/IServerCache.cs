using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;

namespace RemoteProxies
{
    public interface IServerCache
    {
        string[] ControllerIps { get; set; }

        void InitializesDevices(Func<Task<List<Device>>> getDevices, TimeSpan expiry);

        Task<List<Device>> GetDevices();
    }
}
