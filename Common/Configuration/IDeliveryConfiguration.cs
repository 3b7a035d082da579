/*
 * Settings used while delivering jobs to printers over raw, LPR and IPP connections. TimeSpan
 * members are read by Settings either as plain seconds ("30") or in colon form ("00:00:30"). The
 * int timeouts and linger values are parsed as plain integers, and this interface gives no unit
 * for them.
 */
using System;

namespace Configuration
{
    public interface IDeliveryConfiguration : IConfigurationSection
    {
        bool IsServer { get; }
        int BufferSize { get; }
        bool CalculateJobSizeBeforeDelivery { get; }
        TimeSpan CalculateJobSizeBeforeDeliveryTimeout { get; }
        int DirectPrintRetryAttempts { get; }
        TimeSpan DirectPrintRetryTimeout { get; }
        bool DumpMemoryOnCrash { get; }
        bool IgnoreIppsMfdCertificateErrors { get; }
        TimeSpan IppCancelStoppedJobInterval { get; }
        TimeSpan IppPrintMonitoringInterval { get; }
        TimeSpan IppPrintMonitoringTimeout { get; }
        int IppPrinterConnectionTimeout { get; }
        int IppPrinterResponseTimeout { get; }
        string IppVersion { get; }
        string JobDataDump { get; }
        string LdapAtCharReplacement { get; }
        int LprPrinterConnectionTimeout { get; }
        int LprPrinterConnectionLingerTimeout { get; }
        bool LprWaitForPrinterResponse { get; }
        string OverrideDeliveryUrlTo { get; }
        int RawPrinterConnectionLingerTimeout { get; }
        bool RemovePjlDminfoForHp { get; }
        bool SavePrintedJobFiles { get; }
        bool SaveTickets { get; }
        TimeSpan SecurePrintDeliveryTimeout { get; }
    }
}
