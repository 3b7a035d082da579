/*
 * Result codes from 0 to 8; OK and Success share Ok's value, and Canceled shares Cancelled's.
 */
namespace Contracts
{
    public enum ResultCode
    {
        Ok,
        OK = Ok,
        Success = Ok,
        Failed,
        Offline,
        Cancelled,
        Canceled = Cancelled,
        Error,
        TransportError,
        NotReadyToPrint,
        ConfigError,
        CommunicationError
    }
}
