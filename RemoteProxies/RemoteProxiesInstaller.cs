/*
 * Registers the remote-communication components in a Castle Windsor container. IConfiguration and
 * IYmqConfiguration must already be resolvable, because they are read during installation to build
 * the YMQ connection settings. One JsonSerializer instance serves the indented, YMQ and
 * document-store serializer interfaces. A loopback HTTP client for the local controller is
 * registered alongside the proxies and transports.
 */
using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Common;
using Configuration;
using DesktopInterfaceUtils;
using DocumentStore;
using Ymq;
using SafeQ.Api.SpoolerController;
using SpoolerInterface;
using Castle.MicroKernel.SubSystems.Configuration;
using JobStores;
using System.Net.Http;

namespace RemoteProxies
{
	public class RemoteProxiesInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			var configuration = container.Resolve<IConfiguration>();
			var serializer = new JsonSerializer();
			// Servers and client spoolers use different pipe groups.
			var pipeGroup = configuration.IsServer ? "ServerSpooler_v3" : "ClientSpooler_v3";
			var ymqConfiguration = container.Resolve<IYmqConfiguration>();
			SecuritySettings sslSettings = null;
			// TLS settings are built only when encryption is not Off; otherwise null is passed.
			if(ymqConfiguration.Encryption != Encryption.Off)
				sslSettings = new SecuritySettings(ymqConfiguration.CertificateThumbprint, ymqConfiguration.CertificateStore, ymqConfiguration.ValidateServerCertificateHost, ymqConfiguration.Encryption);
			// The connection-lost timeout is doubled here, for example 15 s becomes 30 s. The same
			// settings object is given to both Ymq and DiscoveryServiceClient.
			var connectionSettings = new ConnectionSettings(configuration.SpoolerId.ToString(), pipeGroup, sslSettings, System.TimeSpan.FromTicks(2 * configuration.ConnectionLostTimeout.Ticks));

			// Ymq registration
			container.Register(Component.For<IYmq>()
										.ImplementedBy<Ymq.Ymq>()
										.DependsOn(Dependency.OnValue<ConnectionSettings>(connectionSettings),
											Dependency.OnValue<Ymq.IDataSerializer>(serializer)));

			// Loopback address of the local controller's REST API; CommunicationClient pings it
			// before returning to its primary controller.
			var binding = new System.UriBuilder("http", "127.0.0.1", configuration.ControllerHttpRestApiPort).Uri;

			// Property injection is disabled for this component, and an empty handler array is
			// supplied as a constructor dependency.
			container.Register(Component.For<ISpoolerController>()
				.ImplementedBy<SpoolerController>()
				.Properties(PropertyFilter.IgnoreAll)
				.DependsOn(Dependency.OnValue<System.Uri>(binding),
					Dependency.OnValue<DelegatingHandler[]>(new DelegatingHandler[] { })));

			// Proxy registration
			container.Register(Component.For<IServerCache>()
										.ImplementedBy<ServerCache>());
			// One ServerProxy registration serves five interfaces; under Windsor's default
			// singleton lifestyle they share one instance.
			container.Register(Component.For<IServerProxy, IJobListProvider, IPrintNotifier, IRemoteConfigurationProvider, IUserServer >()
										.ImplementedBy<ServerProxy>());
			container.Register(Component.For<IConfigurationPersistence>()
							.Instance(new ConfigurationPersistence(new System.IO.FileInfo("configuration.bin"))));
			container.Register(Component.For<IDesktopInterfaceTracker>()
							.ImplementedBy<DesktopInterfaceTracker>());
			container.Register(Component.For<IUiProxy>()
										.ImplementedBy<UiProxy>());
			container.Register(Component.For<IIndentedSerializer, Ymq.IDataSerializer, global::DocumentStore.IDataSerializer>()
										.Instance(serializer));
			// Transient, so each resolution creates a new HttpClient.
			container.Register(Component.For<HttpClient>().LifestyleTransient());
			container.Register(Component.For<IHttpCluster>()
										.ImplementedBy<HttpCluster>());
			container.Register(Component.For<ICommunicationClient>()
										.ImplementedBy<CommunicationClient>());
			container.Register(Component.For<IDhcp>()
										.ImplementedBy<Dhcp>());
			container.Register(Component.For<INetwork>()
										.ImplementedBy<Network>());
			container.Register(Component.For<IDiscoveryServiceClient>().ImplementedBy<DiscoveryServiceClient>().DependsOn(Dependency.OnValue<ConnectionSettings>(connectionSettings)));
			container.Register(Component.For<IServerLocator>()
										.ImplementedBy<ServerLocator>());
		}
	}
}
