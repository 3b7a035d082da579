using System;
using System.Diagnostics;

namespace Logging
{
    /// <summary>
    /// Sets the ambient activity id (Trace.CorrelationManager.ActivityId, which flows with the logical call context
    /// across async calls) and restores the previous one on Dispose.
    /// </summary>
    public sealed class ActivityScope : IDisposable
    {
        private readonly Guid previousActivityId;

        public ActivityScope() : this(Guid.NewGuid())
        {
        }

        public ActivityScope(Guid activityId)
        {
            // Kept so that a nested scope restores the outer id rather than clearing it.
            previousActivityId = Trace.CorrelationManager.ActivityId;
            Trace.CorrelationManager.ActivityId = activityId;
        }

        public static Guid CurrentActivityId => Trace.CorrelationManager.ActivityId;

        public static ActivityIdWrapper<T> Wrap<T>(T payload)
        {
            return new ActivityIdWrapper<T> { ActivityId = CurrentActivityId, Payload = payload };
        }

        /// <summary>
        /// Scopes must be disposed in reverse order of creation. Otherwise an outer scope's Dispose
        /// restores the wrong id.
        /// </summary>
        public void Dispose()
        {
            Trace.CorrelationManager.ActivityId = previousActivityId;
        }
    }
}
