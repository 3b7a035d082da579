// Stand-in for the maker's Ymq message-queue library (not public): address protocol. Every protocol is TCP here.
namespace Ymq
{
    public enum Protocol
    {
        Tcp,
        SSL,
        Local
    }
}
