/*
 * Staple positions numbered 0 to 7 implicitly; aliases follow their member, so inserting a member
 * shifts later values.
 */
namespace Contracts
{
    public enum Stapling
    {
        None,
        Undefined = None,
        Left,
        OneLeft = Left,
        Right,
        OneRight = Right,
        PortLeft,
        TwoLeft = PortLeft,
        PortRight,
        TwoRight = PortRight,
        Top,
        OneTop = Top,
        TopLeft,
        TopRight
    }
}
