/*
 * Printer driver types: Postscript or ApsNextGen.
 */
namespace Contracts
{
    public enum Driver
    {
        Postscript,
        ApsNextGen
    }
}
