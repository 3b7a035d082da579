/*
 * Creates progress sources for a job size and releases them.
 */
namespace Common
{
    public interface IJobDeliveryProgressSourceFactory
    {
        IJobDeliveryProgressSource Create(long jobSize);

        void Release(IJobDeliveryProgressSource jobDeliveryProgressSource);
    }
}
