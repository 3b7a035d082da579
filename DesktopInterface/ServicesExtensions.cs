/*
 * Registers Ymq handlers whose messages arrive wrapped in ActivityIdWrapper. The remote ActivityId
 * is applied while the handler runs on the unwrapped payload.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Logging;
using NLog;
using Ymq;

namespace DesktopInterface
{
    static class ServicesExtensions
    {
        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public static void RegisterWithRemoteActivityId<TMessage>(this IServices services, string service, Action<TMessage> handleMessage)
        {
            // The registered message type is the wrapper, so senders have to send
            // ActivityIdWrapper<TMessage>, not a bare TMessage.
            services.Register<ActivityIdWrapper<TMessage>>(service, x =>
            {
                using (new ActivityScope(x.ActivityId))
                {
                    logger.Trace($"ActivityId has been set based on remote request for service [{service}].");
                    handleMessage(x.Payload);
                }
            });
        }

        public static void RegisterWithRemoteActivityId<TRequest, TReply>(this IServices services, string service, Func<TRequest, Task<TReply>> handleRequest)
        {
            services.Register<ActivityIdWrapper<TRequest>, TReply>(service, async x =>
            {
                using (new ActivityScope(x.ActivityId))
                {
                    logger.Trace($"ActivityId has been set based on remote request for service [{service}].");
                    // The await sits inside the using, so the activity scope stays open until the
                    // handler's reply task completes, not just until the task is returned.
                    return await handleRequest(x.Payload).ConfigureAwait(false);
                }
            });
        }
    }
}
