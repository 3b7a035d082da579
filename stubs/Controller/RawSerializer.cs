// Stand-in for the SafeQ Spooler Controller (not public): Ymq serializer of the Controller stand-in. Requests and
// replies are raw JSON, so every payload is a byte[] that passes unchanged.
using Ymq;

namespace Controller
{
    internal class RawSerializer : IDataSerializer
    {
        public byte[] Serialize(object data)
        {
            return (byte[])data;
        }

        public T Deserialize<T>(byte[] data)
        {
            return (T)(object)data;
        }
    }
}
