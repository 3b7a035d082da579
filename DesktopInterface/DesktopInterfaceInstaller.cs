using System;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Configuration;
using DesktopInterface.BillingCodes;
using DesktopInterface.Providers;
using DesktopInterface.Utils;
using RemoteProxies;
using Ymq;

namespace DesktopInterface
{
    public class DesktopInterfaceInstaller : IWindsorInstaller
    {
        // the Windows service name of the spooler
        const string spoolerServiceName = "FlexiSpooler";

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Must be added before the AsFactory registrations below, which need this facility to
            // generate the factories.
            container.AddFacility<TypedFactoryFacility>();

            // IConfiguration must already be registered when this installer runs, because it is
            // resolved here.
            var configuration = container.Resolve<IConfiguration>();
            var accountName = $"{Environment.UserDomainName}\\{Environment.UserName}";
            // The last value is twice ConnectionLostTimeout; for example, 30 seconds gives 60
            // seconds.
            var connectionSettings = new ConnectionSettings(accountName, "DesktopInterface", null, TimeSpan.FromTicks(2 * configuration.ConnectionLostTimeout.Ticks));

            container.Register(Component.For<IYmq>()
                                        .ImplementedBy<Ymq.Ymq>()
                                        .DependsOn(Dependency.OnValue<ConnectionSettings>(connectionSettings),
                                            Dependency.OnValue<Ymq.IDataSerializer>(new JsonSerializer())));
            // Taken from the resolved IYmq, so it belongs to that same singleton instance.
            container.Register(Component.For<IServices>()
                                        .UsingFactoryMethod(kernel => kernel.Resolve<IYmq>().Services));

            // One component serves both interfaces, so both resolve the same SpoolerProxy
            // instance.
            container.Register(Component.For<IUserServer, IRemoteConfigurationProvider>()
                                        .ImplementedBy<SpoolerProxy>());
            container.Register(Component.For<ICommunicationClient>()
                                        .ImplementedBy<CommunicationClient>());
            // built by a factory method so that WPF is loaded only when the dialogs are first needed
            container.Register(Component.For<IDialogProvider>()
                                        .UsingFactoryMethod<IDialogProvider>(kernel => new WindowsDialogProvider(kernel.Resolve<IUserBillingCodesCache>(),
                                            kernel.Resolve<IUserServer>(), kernel.Resolve<ICommonConfiguration>(), kernel.Resolve<IConfiguration>())));

            container.Register(Component.For<IUserBillingCodesCache>()
                                        .ImplementedBy<UserBillingCodesCache>());
            // Transient, so the createCache delegate used by UserBillingCodesCache yields a new
            // cache for each user.
            container.Register(Component.For<IBillingCodesCache>()
                                        .ImplementedBy<BillingCodesCache>()
                                        .LifestyleTransient());

            // HttpAuthenticationSelector decides which IHttpAuthentication the factory returns.
            container.Register(Component.For<IHttpAuthenticationFactory>()
                                        .AsFactory(new HttpAuthenticationSelector()));
            // Registered under its own type as well as the interface, with both sharing one
            // instance.
            container.Register(Component.For<IHttpAuthentication, AzureActiveDirectoryAuthentication>()
                                        .ImplementedBy<AzureActiveDirectoryAuthentication>());

            container.Register(Component.For<IUserNameServiceFactory>()
                                        .AsFactory(new DirectoryServiceSelector()));
            // Transient, so each factory call gets a new instance; UsernameService below keeps the
            // default singleton lifestyle.
            container.Register(Component.For<Nt4UsernameService>().LifestyleTransient());
            container.Register(Component.For<PrincipalNameService>().LifestyleTransient());
            container.Register(Component.For<OnlyUsernameService>().LifestyleTransient());
            container.Register(Component.For<UsernameService>());
            container.Register(Component.For<IDomainService>()
                                        .ImplementedBy<DomainService>());
            container.Register(Component.For<IExternalProcess>()
                                        .ImplementedBy<ExternalProcess>());

            // The monitor receives the spooler's service name as its string dependency.
            container.Register(Component.For<FlexiSpoolerServiceMonitor>()
                                        .DependsOn(Dependency.OnValue<string>(spoolerServiceName)));
        }
    }
}
