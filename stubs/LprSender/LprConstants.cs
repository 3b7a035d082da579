// Stand-in for the LPR sender library (not public): constants of the LPR protocol as Windows uses it.
namespace LprSender
{
    public static class LprConstants
    {
        /// <summary>Data file size Windows' LPR port announces when the job size is not known; the data then ends when the connection closes.</summary>
        public const long WindowsMagicJobSizeConstant = 125899906843000;
    }
}
