/*
 * Who does accounting for a device; None is the first value and so the default.
 */
namespace Contracts
{
    public enum DeviceAccountingType
    {
        None,
        Self,
        IppMonitor
    }
}
