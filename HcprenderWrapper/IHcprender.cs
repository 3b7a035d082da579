/*
 * This is the contract for rendering one job described by Options.
 */
namespace HcprenderWrapper
{
    public interface IHcprender
    {
        bool Render(Options options);
    }
}
