// Stand-in for the maker's Ymq message-queue library (not public): transport encryption setting.
namespace Ymq
{
    public enum Encryption
    {
        Off,
        Tls
    }
}
