/*
 * Reports the state of a named Windows service through a ServiceController, mapped onto the
 * application's ServiceStatus values and onto localized display strings. Each read of Status
 * refreshes the controller first. LocalizedStatus goes through Status, so it reflects the live
 * service state rather than a cached one. A service that cannot be found is reported as
 * NotInstalled instead of throwing.
 */
using System;
using System.ServiceProcess;
using Localization.Properties;
using NLog;

namespace DesktopInterface
{
    public class FlexiSpoolerServiceMonitor : IDisposable
    {
        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        readonly string serviceName;
        readonly ServiceController controller;

        public FlexiSpoolerServiceMonitor(string serviceName)
        {
            this.serviceName = serviceName;
            // One controller per monitor, kept until Dispose.
            controller = new(serviceName);
        }

        public ServiceStatus Status
        {
            get
            {
                // Refresh discards cached values, so the Status read below is queried fresh.
                controller.Refresh();
                try
                {
                    // ServiceController.Status throws InvalidOperationException when the named
                    // service does not exist; that case is mapped to NotInstalled below.
                    return GetExtendedStatus(controller.Status);
                }
                catch (InvalidOperationException)
                {
                    logger.Debug("FlexiSpooler service [" + serviceName + "] is not installed.");

                    return ServiceStatus.NotInstalled;
                }
            }
        }

        public string LocalizedStatus
        {
            get
            {
                switch (Status)
                {
                    case ServiceStatus.Running:
                        return Resources.WindowsServiceStatus_Running;

                    case ServiceStatus.Stopped:
                        return Resources.WindowsServiceStatus_Stopped;

                    case ServiceStatus.Paused:
                        return Resources.WindowsServiceStatus_Paused;

                    case ServiceStatus.StopPending:
                        return Resources.WindowsServiceStatus_Stopping;

                    case ServiceStatus.StartPending:
                        return Resources.WindowsServiceStatus_Starting;

                    case ServiceStatus.StatusChanging:
                        return Resources.WindowsServiceStatus_StatusChanging;

                    // Covers NotInstalled and any value not listed above.
                    default:
                        return Resources.WindowsServiceStatus_NotInstalled;
                }
            }
        }

        ServiceStatus GetExtendedStatus(ServiceControllerStatus status)
        {
            switch (status)
            {
                case ServiceControllerStatus.Paused:
                    return ServiceStatus.Paused;

                case ServiceControllerStatus.Running:
                    return ServiceStatus.Running;

                case ServiceControllerStatus.StartPending:
                    return ServiceStatus.StartPending;

                case ServiceControllerStatus.Stopped:
                    return ServiceStatus.Stopped;

                case ServiceControllerStatus.StopPending:
                    return ServiceStatus.StopPending;

                // ContinuePending, PausePending and any other transitional state collapse into
                // StatusChanging.
                default:
                    return ServiceStatus.StatusChanging;
            }
        }

        public void Dispose()
        {
            controller?.Dispose();
        }
    }
}
