/*
 * Serializes an object to bytes in indented, readable form.
 */
namespace Common
{
    public interface IIndentedSerializer
    {
        byte[] SerializeIndented(object data);
    }
}
