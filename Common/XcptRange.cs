namespace Common
{
    /// <summary>
    /// Where the XCPT job ticket lies in a job's first buffer (end exclusive); (0, 0) when there is none.
    /// </summary>
    public struct XcptRange
    {
        /// <summary>
        /// End is exclusive, so (10, 25) covers positions 10 through 24, which is 15 in all.
        /// </summary>
        public XcptRange(int startPosition, int endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public int StartPosition { get; }

        public int EndPosition { get; }
    }
}
