/*
 * Registers nine components with Windsor. The progress source and space checker are transient and
 * are produced through typed factories. The other services use Windsor's default lifestyle, a
 * singleton shared by everything that resolves it.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Common;
using Configuration;
using DesktopInterfaceUtils;
using DriveUtilities;
using JobReceiver;
using Performance;

namespace Spooler
{
    /// <summary>
    /// The components the spooler needs that no assembly's installer registers. Func&lt;string, HttpClient&gt; and the
    /// factories come from the TypedFactoryFacility the container is given first.
    /// </summary>
    public class SpoolerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Because the progress source and space checker are transient, each call to their
            // factory creates a fresh instance. Per-delivery counters are therefore never shared
            // between jobs.
            container.Register(
                Component.For<IPerformance>().ImplementedBy<ProcessPerformance>(),
                Component.For<IJobDeliveryProgressSource>().ImplementedBy<JobDeliveryProgressSource>().LifestyleTransient(),
                Component.For<IJobDeliveryProgressSourceFactory>().AsFactory(),
                Component.For<IJobAnalyzer3D>().ImplementedBy<JobAnalyzer3D>(),
                Component.For<ISpaceChecker>().ImplementedBy<SpaceChecker>().LifestyleTransient(),
                Component.For<ISpaceCheckerFactory>().AsFactory(),
                Component.For<IDriveUtilities>().ImplementedBy<DriveSpace>(),
                Component.For<IEventLogState>().ImplementedBy<EventLogState>(),
                Component.For<IDesktopInterfaceLauncher>().ImplementedBy<DesktopInterfaceLauncher>());
        }
    }
}
