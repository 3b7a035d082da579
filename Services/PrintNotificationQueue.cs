/*
 * Holds print notifications until a real notifier is supplied. Send queues them while queuing is
 * on; StopQueuing installs the notifier, turns queuing off and flushes the queue in arrival order
 * under the same lock, and later Sends go straight through.
 */
using System;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using SpoolerInterface;
using NLog;
using System.Collections.Generic;

namespace Services
{
  public class PrintNotificationQueue : MarshalByRefObject, IPrintNotifier, IRemoteProxy
  {
    public PrintNotificationQueue()
    {
      logger = LogManager.GetLogger(GetType().Name);
    }


    public async Task<bool> Send<T>(T printNotification)
    {
      lock (notifications)
      {
        if (queuingEnabled)
        {
          notifications.Enqueue(printNotification);
          return true;
        }
      }

      return await printNotifier.Send(printNotification).ConfigureAwait(false);
    }


    public void StopQueuing(IPrintNotifier notifier)
    {
      // Assigned before queuing is switched off, so a Send that finds queuing disabled already has
      // a notifier.
      printNotifier = notifier;

      lock (notifications)
      {
        queuingEnabled = false;

        while (notifications.Count > 0)
        {
          var notification = notifications.Dequeue();
          printNotifier.Send(notification);
        }
      }
    }


    public Task<bool> Start()
    {
      return Task.FromResult(true);
    }


    public void Stop()
    {
    }


    /// <summary>
    /// A null lease keeps this remoted object alive for as long as the process runs.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }


    private readonly Queue<object> notifications = new Queue<object>();

    private IPrintNotifier printNotifier;

    protected readonly Logger logger;

    private bool queuingEnabled = true;
  }
}
