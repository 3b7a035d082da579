// Stand-in for the IPP client library (not public): the printer-state values the spooler names (RFC 8011).
namespace Ipp.Core.Printers.Enums
{
    public enum PrinterState
    {
        Processing = 4,
        Stopped = 5
    }
}
