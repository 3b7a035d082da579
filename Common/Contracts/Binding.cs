/*
 * Binding edges a job can ask for; None is the first value and so the default.
 */
namespace Contracts
{
    public enum Binding
    {
        None,
        LongEdge,
        ShortEdge,
        Left,
        Right,
        AddEdgeTop,
        AddEdgeLeft
    }
}
