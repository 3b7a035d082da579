// Stand-in for the IPP client library (not public): printer-state values (RFC 8011).
namespace Ipp.Core.Printers.Enums
{
    public enum PrinterState
    {
        Idle = 3,
        Processing = 4,
        Stopped = 5
    }
}
