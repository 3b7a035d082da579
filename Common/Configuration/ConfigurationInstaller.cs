/*
 * Registers the configuration with Castle Windsor so that every settings interface resolves to a
 * Settings object, and location handling resolves to LocationConfiguration.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Configuration
{
    public class ConfigurationInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // This is one component listing all these services, so each interface here resolves to
            // the same Settings instance, under the container's default lifestyle.
            container.Register(Component.For<Settings, IConfiguration, IDeliveryConfiguration, IReceiveConfiguration, IJobStoreConfiguration>()
                .Forward<ICommonConfiguration, IHttpConfiguration, IYmqConfiguration, IConfigurationProvider>()
                .ImplementedBy<Settings>());
            // LocationConfiguration takes Settings in its constructor, and the container supplies
            // it from the registration above.
            container.Register(Component.For<ILocationConfiguration>()
                .ImplementedBy<LocationConfiguration>());
        }
    }
}
