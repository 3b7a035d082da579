/*
 * Registers the services with the Castle Windsor container. One SpoolerService component serves
 * both ISpoolerService and IPrinter, HttpServiceController gets a new instance per resolve, and
 * the rest use Windsor's default singleton lifestyle.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using JobReceiver;
using Spooler;

namespace Services
{
  public class ServicesInstaller : IWindsorInstaller
  {
    public void Install(IWindsorContainer container, IConfigurationStore store)
    {
      container.Register(Component.For<ISpoolerService, IPrinter>().ImplementedBy<SpoolerService>());
      container.Register(Component.For<IPreviewRenderer>().ImplementedBy<PreviewRenderer>());
      container.Register(Component.For<IOfflinePrinter>().ImplementedBy<OfflinePrinter>());
      container.Register(Component.For<HttpServiceController>().LifestyleTransient());

      container.Register(Component.For<RicohConnector>());
    }
  }
}
