/*
 * Contract for turning objects into bytes and bytes back into typed objects.
 */
namespace DocumentStore
{
    public interface IDataSerializer
    {
        byte[] Serialize(object data);
        T Deserialize<T>(byte[] data);
    }
}
