/*
 * Count of pages of one color within a paper format; ToString gives for example "color 4".
 */
namespace SafeQ.Api.SpoolerController.Models
{
    public class PageGroupDto
    {
        public PageGroupDto(string color, int count)
        {
            Color = color;
            Count = count;
        }

        public string Color { get; }

        public int Count { get; }

        public override string ToString()
        {
            return $"{Color} {Count}";
        }
    }
}
