using System;

namespace Logging
{
    /// <summary>
    /// A payload sent to another process together with the activity id of the sender.
    /// </summary>
    public class ActivityIdWrapper<T>
    {
        /// <summary>
        /// Guid.Empty when the sender had no activity set.
        /// </summary>
        public Guid ActivityId { get; set; }

        public T Payload { get; set; }
    }
}
