// Stand-in for the maker's Ymq message-queue library (not public): serializer of every payload and reply.
namespace Ymq
{
    public interface IDataSerializer
    {
        byte[] Serialize(object data);
        T Deserialize<T>(byte[] data);
    }
}
