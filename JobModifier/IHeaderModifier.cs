/*
 * Contract for a component that is initialized from a request and driver, then rewrites job header
 * bytes.
 */
using Contracts;

namespace JobModifier
{
    public interface IHeaderModifier
    {
        byte[] Modify(byte[] inputBuffer);
        bool ModificationNeeded { get; }
        void Initialize(PrintRequest request, Driver printDriver);
        byte[] GetRestOfBuffer();
    }
}
