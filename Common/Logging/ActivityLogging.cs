using System;
using NLog;

namespace Logging
{
    public static class ActivityLogging
    {
        /// <summary>
        /// Makes ${activityid} in the NLog layouts render ActivityScope.CurrentActivityId (empty when none is set).
        /// </summary>
        public static void SetupActivityIdLayout()
        {
            // Register before NLog loads a configuration that uses ${activityid}.
            LogManager.Setup().SetupExtensions(extensions => extensions.RegisterLayoutRenderer("activityid", logEvent =>
            {
                var activityId = ActivityScope.CurrentActivityId;
                // Guid.Empty renders as an empty string, not as a run of zeros.
                return activityId == Guid.Empty ? string.Empty : activityId.ToString();
            }));
        }
    }
}
