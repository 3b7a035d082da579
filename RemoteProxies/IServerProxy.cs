/*
 * Extends IRemoteProxy with job acceptance, device loading and IMS authorization, plus an offline
 * flag whose changes are signalled through the settable OfflineModeChanged callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;
using SpoolerInterface;

namespace RemoteProxies
{
    public interface IServerProxy : IRemoteProxy
    {
        Task<JobTicketStatus> AcceptJob<T>(T jobTicket);

        bool OfflineMode { get; }

        Action OfflineModeChanged { get; set; }

        Task<List<Device>> LoadDevices();

        Task<bool> AuthorizeInIms();
    }
}
