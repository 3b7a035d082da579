/*
 * Immutable named paper size with integer width and height; ToString gives the name alone.
 */
namespace Contracts.DataTransfer.Accounting
{
    public class PaperSize
    {
        public PaperSize(string name, int width, int height)
        {
            Name = name;
            Width = width;
            Height = height;
        }

        public string Name { get; }

        public int Width { get; }

        public int Height { get; }

        /// <summary>
        /// A4 is 210 by 297, its size in millimetres.
        /// </summary>
        public static PaperSize A4()
        {
            return new PaperSize("A4", 210, 297);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
