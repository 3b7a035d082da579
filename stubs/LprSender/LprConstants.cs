// Stand-in for the LPR sender library (not public): constants of the LPR protocol as Windows uses it
// (the data file size announced when the job size is not known; the data then ends when the connection closes).
namespace LprSender
{
    public static class LprConstants
    {
        public const long WindowsMagicJobSizeConstant = 125899906843000;
    }
}
