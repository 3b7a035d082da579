/*
 * Immutable set of six coverage figures for a page group: cyan, magenta, yellow and black, plus
 * color and mono. All values are stored exactly as given, with no range check and no conversion of
 * any kind.
 */
namespace Contracts
{
    public class ColorCoverage
    {
        public ColorCoverage(double cyan, double magenta, double yellow, double black, double color, double mono)
        {
            Cyan = cyan;
            Magenta = magenta;
            Yellow = yellow;
            Black = black;
            Color = color;
            Mono = mono;
        }

        public double Cyan { get; }

        public double Magenta { get; }

        public double Yellow { get; }

        public double Black { get; }

        public double Color { get; }

        public double Mono { get; }
    }
}
