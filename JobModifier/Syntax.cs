/*
 * Lists syntax kinds with fixed numeric values from zero to four.
 */
namespace JobModifier
{
    internal enum Syntax
    {
        Name = 0,
        Integer = 1,
        Keyword = 2,
        Enum = 3,
        OneSetOf = 4
    }
}
