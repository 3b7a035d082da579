/*
 * Runs an async action on a Quartz cron schedule with a one-shot System.Threading.Timer that is
 * re-armed after each firing, and keeps the time of the last run in a file so a restart resumes
 * from it. Initialize(rule, action, name) must be called first. It rewrites the rule, builds the
 * CronExpression and arms the timer from the persisted time, or from now when there is no file or
 * it can't be read. Each firing checks the planned time, runs the action, writes the finish time
 * and schedules from it; on errors it schedules from the persisted time instead.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Quartz;

namespace JobStores
{
    public class CronTrigger : IDisposable
    {
        /// <summary>
        /// The same format is used to write and to parse, so persisted times keep whole seconds
        /// only and lose milliseconds.
        /// </summary>
        private const string triggerTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private string lastTriggeredFile;
        private string triggerName;
        private Func<Task> triggerAction;
        private Timer cronTimer;
        private CronExpression cron;
        /// <summary>
        /// DateTime.MinValue means no time has been planned yet. ScheduleNextTrigger sets it, and
        /// TriggerInvoked compares against it to tell an early firing from a real one.
        /// </summary>
        private DateTime intendedNextTriggerTime;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Timer.Change rejects due times above uint.MaxValue - 1 ms, about 49.7 days. Longer waits
        /// are capped here, and ShouldReschedule later detects that the timer fired early.
        /// </summary>
        private static readonly TimeSpan maxSafeTimerInterval = TimeSpan.FromMilliseconds(uint.MaxValue - 1);
        private readonly ICronTriggerFileSystem fileSystem;

        public CronTrigger(ICronTriggerFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        internal void Initialize(string cronRule, Func<Task> action, string name)
        {
            logger.Debug($"Initializing trigger [{name}] with rule [{cronRule}].");

            triggerName = name;
            // The file name comes from the trigger name; with DefaultCronTriggerFileSystem a
            // relative name resolves against the current directory.
            lastTriggeredFile = name + ".time";
            triggerAction = action;
            intendedNextTriggerTime = DateTime.MinValue;

            // If the rule is invalid, the timer is never armed and the action never runs.
            if (!Initialize(cronRule))
            {
                return;
            }

            // With no file this schedules the next occurrence after now. With a persisted time
            // older than a missed occurrence, the next time is already past, so the trigger fires
            // at once.
            ScheduleNextTrigger(GetLastPersistedTriggerTime());
        }

        private bool Initialize(string cronRule)
        {
            try
            {
                // The timer is created disarmed and fires only after ScheduleNextTrigger calls
                // Change.
                cronTimer = new Timer(TriggerInvoked, null, Timeout.Infinite, Timeout.Infinite);

                Regex newStartHourMinuteRangeExpression = new Regex(@"_\/(\d+)");
                // Each "_/N" becomes "R/N", with R random from 0 to N-1. For example "0 _/15 * * *
                // ?" may become "0 7/15 * * * ?", which fires at minutes 7, 22, 37 and 52. A
                // number too big for int.Parse throws and is caught below.
                cronRule = newStartHourMinuteRangeExpression.Replace(cronRule, match => new Random().Next(int.Parse(match.Groups[1].Value)).ToString() + "/" + match.Groups[1].Value);

                logger.Debug($"Modified cron rule [{cronRule}].");
                
                // The CronExpression constructor throws on bad syntax, which lands in the catch
                // and returns false.
                cron = new CronExpression(cronRule);

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Invalid cron rule [{cronRule}]. Cron trigger will not run.");

                return false;
            }
        }

        /// <summary>
        /// This is async void because it is the timer callback, so every exception must be caught
        /// here; nothing can reach a caller.
        /// </summary>
        private async void TriggerInvoked(object state)
        {
            try
            {
                DateTime currentTime = DateTime.Now;

                // This is true when the capped interval fired early. Example: the next run is 60
                // days away, the timer fires after about 49.7 days, and rescheduling from the
                // persisted time arms it for the roughly 10 days left.
                if (ShouldReschedule(currentTime, intendedNextTriggerTime))
                {
                    logger.Debug($"Timer fired but haven't reached intended trigger time [{intendedNextTriggerTime}]. Rescheduling.");

                    ScheduleNextTrigger(GetLastPersistedTriggerTime());

                    return;
                }

                logger.Debug($"Running trigger [{triggerName}].");

                await triggerAction().ConfigureAwait(false);

                // The next time is computed from when the action finished, so occurrences that
                // pass during a long run are skipped. Example: with an hourly rule, a run from
                // 10:00 to 11:20 is next scheduled at 12:00.
                DateTime lastTrigger = DateTime.Now;

                PersistLastTrigger(lastTrigger);

                ScheduleNextTrigger(lastTrigger);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Unhandled exception in trigger [{triggerName}]. Trigger will be rescheduled.");

                // The persisted time is still that of the previous run. Example: with a file
                // holding 09:00 and an hourly rule, a failed 10:00 run schedules 10:00 again,
                // which is already past, so the action is retried at once.
                RescheduleTriggerAfterException();
            }
        }

        private void RescheduleTriggerAfterException()
        {
            try
            {
                ScheduleNextTrigger(GetLastPersistedTriggerTime());
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to reschedule trigger [{triggerName}] after exception.");
            }
        }

        private void PersistLastTrigger(DateTime lastTriggered)
        {
            try
            {
                // UTC input is converted so the file always holds local time, matching the
                // AssumeLocal parse. DateTime.Now values pass through unchanged.
                var triggeredLocalTime = lastTriggered.Kind == DateTimeKind.Utc
                    ? lastTriggered.ToLocalTime()
                    : lastTriggered;

                var triggeredTime = triggeredLocalTime.ToString(triggerTimeFormat);
                
                // A write failure is only logged. Scheduling still uses the in-memory finish time,
                // but a restart will read the older value.
                fileSystem.WriteAllText(lastTriggeredFile, triggeredTime);

                logger.Debug($"Last triggered time [{triggeredLocalTime:yyyy-MM-dd HH:mm:ss} Local] persisted to file [{lastTriggeredFile}].");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Persisting last triggered time to file [{lastTriggeredFile}] failed.");
            }
        }

        private void ScheduleNextTrigger(DateTime lastTriggerTime)
        {
            var nextTriggerTime = GetNextTriggerTime(lastTriggerTime);
            
            if (IsNextTriggerDateTimeMinimal(nextTriggerTime))
            {
                return;
            }

            intendedNextTriggerTime = nextTriggerTime;
            
            var now = DateTime.Now;
            // A next time in the past or at this instant gives zero delay, so the timer fires
            // immediately.
            var timeUntilNextTriggerTime = nextTriggerTime <= now ? TimeSpan.Zero : nextTriggerTime - now;
            
            if (timeUntilNextTriggerTime > maxSafeTimerInterval)
            {
                logger.Warn($"Calculated interval [{timeUntilNextTriggerTime}] exceeds maximum timer interval. Using maximum safe interval instead.");

                timeUntilNextTriggerTime = maxSafeTimerInterval;
            }

            logger.Debug($"Next trigger will run in [{timeUntilNextTriggerTime}].");

            // A period of Infinite makes each arming one-shot. After Dispose the field is null and
            // no arming happens.
            cronTimer?.Change(timeUntilNextTriggerTime, Timeout.InfiniteTimeSpan);
        }

        private bool IsNextTriggerDateTimeMinimal(DateTime nextTriggerTime)
        {
            const string infiniteTimerWarningMessage = "No next trigger is scheduled - trigger stopped.";
            // MinValue is the sentinel from GetNextTriggerTime for "no future match". The timer is
            // not re-armed, so after its current firing it stays idle.
            if (nextTriggerTime == DateTime.MinValue)
            {
                logger.Warn(infiniteTimerWarningMessage);
                return true;
            }

            return false;
        }

        private bool ShouldReschedule(DateTime currentTime, DateTime nextTriggerTime)
        {
            // MinValue means nothing was planned yet, so the firing is treated as due.
            return nextTriggerTime != DateTime.MinValue && currentTime < nextTriggerTime;
        }

        private DateTime GetNextTriggerTime(DateTime lastTriggerTime)
        {
            // GetTimeAfter returns the first match strictly after the given time, or null when the
            // rule has no later match; null becomes the MinValue sentinel.
            var nextTriggerOffset = cron.GetTimeAfter(lastTriggerTime);
            return nextTriggerOffset?.LocalDateTime ?? DateTime.MinValue;
        }

        private DateTime GetLastPersistedTriggerTime()
        {
            // Without a file, scheduling starts from now, so there is no catch-up of missed runs.
            if (!fileSystem.Exists(lastTriggeredFile))
            {
                return DateTime.Now;
            }

            try
            {
                // Text that doesn't exactly match the format, or a failed read, is logged and
                // falls back to the current time.
                var lastPersistedTime = DateTime.ParseExact(fileSystem.ReadAllText(lastTriggeredFile), triggerTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                logger.Debug($"Loaded last triggered time [{lastPersistedTime:yyyy-MM-dd HH:mm:ss} Local] from file [{lastTriggeredFile}].");
                
                return lastPersistedTime;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Loading last triggered time from file [{lastTriggeredFile}] failed, using current time.");
            }

            return DateTime.Now;
        }

        public void Dispose()
        {
            // The field is set to null so that later ScheduleNextTrigger calls, which use ?.,
            // leave the disposed timer alone.
            cronTimer?.Dispose();

            cronTimer = null;
        }
    }
}
