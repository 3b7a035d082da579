namespace Common
{
    /// <summary>
    /// An XCPT job ticket (XML); Wrapped when it sits in "@PJL XCPT" lines.
    /// </summary>
    public class XcptInJob
    {
        public XcptInJob(string xcpt, bool wrapped)
        {
            Xcpt = xcpt;
            Wrapped = wrapped;
        }

        public string Xcpt { get; }

        public bool Wrapped { get; }

        /// <summary>
        /// Null and empty tickets both count as empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Xcpt);

        /// <summary>
        /// Returns the raw ticket, which can be null.
        /// </summary>
        public override string ToString()
        {
            return Xcpt;
        }
    }
}
