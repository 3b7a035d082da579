/*
 * A watermark's text, color, font size, rotation and position, with the position's name lowercased
 * for the parser.
 */
namespace Contracts
{
    public class Watermark
    {
        public string Text { get; set; }

        public string Color { get; set; }

        public int FontSize { get; set; }

        public int Rotation { get; set; }

        public WatermarkPosition Position { get; set; }

        public override string ToString()
        {
            return $"Text [{Text}], Color [{Color}], FontSize [{FontSize}], Rotation [{Rotation}], Position [{Position}]";
        }
    }

    public enum WatermarkPosition
    {
        Center,
        Top,
        Bottom,
        Left,
        Right
    }

    public static class WatermarkPositionExtensions
    {
        /// <summary>
        /// Uses the enum name, e.g. Center becomes "center"; names are unique in this enum, so each
        /// value maps to one word.
        /// </summary>
        public static string ToParserParameter(this WatermarkPosition position)
        {
            return position.ToString().ToLowerInvariant();
        }
    }
}
