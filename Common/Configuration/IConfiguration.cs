/*
 * Main spooler settings read through Settings. Each member maps to the camelCase key of its name,
 * for example SpoolerId to spoolerId.
 */
using System;

namespace Configuration
{
    public interface IConfiguration : IConfigurationSection
    {
        string[] ServerSpoolerAddresses { get; }
        /// <summary>
        /// GetSpoolerMode turns this flag into SpoolerMode.Server or SpoolerMode.Client.
        /// </summary>
        bool IsServer { get; }
        string LastUsedPrintersFileName { get; }
        Guid SpoolerId { get; }
        bool DumpMemoryOnCrash { get; }
        int MaximumOfflinePrinters { get; }
        int BufferSize { get; }
        /// <summary>
        /// ToDpi turns this value into dots per inch; None gives 0.
        /// </summary>
        Resolution PreviewResolution { get; }
        bool AllowJobDeliveryCancellation { get; }
        bool AllowJobDeliveryProgress { get; }
        bool SaveTickets { get; }
        int DesktopInterfacePort { get; }
        TimeSpan ConnectionLostTimeout { get; }
        string WhoAmILocation { get; }
        string Brand { get; }
        int JobStreamingBufferSize { get; }
        bool OfflinePrintEnabled { get; }
        bool ServerDiscoveryEnabled { get; }
        int ControllerPort { get; }
        bool UpdateLocations { get; }
        int NumberOfRetriesInCommunication { get; }
        int ControllerHttpRestApiPort { get; }
    }
}
