/*
 * Registers delivery components in a Castle Windsor container: the job data processor, the
 * deliverer, and a typed printer factory whose implementation is picked per request by
 * JobPrinterSelector. It also registers four transient printer types and an HTTP controller. The
 * IPP client is built once from delivery configuration and registered as a single instance, so the
 * same client and HttpClient are resolved each time.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Configuration;
using Ipp.Client;
using Services;
using System;
using System.Net.Http;
using Microsoft.VisualStudio.Threading;

namespace JobDeliverer
{
    public class JobDelivererInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IJobDataProcessor>()
                .ImplementedBy<JobDataProcessor>());

            container.Register(Component.For<IJobDeliverer>()
                .ImplementedBy<JobDeliverer>());

            // The factory's Create calls are routed by JobPrinterSelector, whose names such as
            // "JobDeliverer.RawJobPrinter" match Windsor's default component name, the full type
            // name.
            container.Register(Component.For<IJobPrinterFactory>()
                .AsFactory(c => c.SelectedWith(new JobPrinterSelector())));

            // Transient, so each request gets a fresh printer with its own connection, which
            // JobDeliverer releases through the factory after use.
            container.Register(Component.For<IJobPrinter>().ImplementedBy<RawJobPrinter>().LifeStyle.Transient);

            // Resolves IDeliveryConfiguration, so that configuration must be registered before
            // Install runs.
            ConfigureIpp(container);

            container.Register(Component.For<IJobPrinter>().ImplementedBy<IppJobPrinter>().LifeStyle.Transient);
            container.Register(Component.For<IJobPrinter>().ImplementedBy<IppsJobPrinter>().LifeStyle.Transient);
            container.Register(Component.For<IJobPrinter>().ImplementedBy<LprJobPrinter>().LifeStyle.Transient);

            container.Register(Component.For<HttpJobDataController>().LifestyleTransient());
        }

        private static void ConfigureIpp(IWindsorContainer container)
        {
            HttpClient httpClient;
            var configuration = container.Resolve<IDeliveryConfiguration>();
            // The configured value is in seconds and becomes the timeout for every request made
            // through this HttpClient.
            var printerResponseTimeout = TimeSpan.FromSeconds(configuration.IppPrinterResponseTimeout);

            if (configuration.IgnoreIppsMfdCertificateErrors)
            {
                // With IgnoreIppsMfdCertificateErrors set, the handler accepts any server
                // certificate regardless of validation errors.
                httpClient = new HttpClient(new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, certificate2, chain, errors) => true
                })
                {
                    Timeout = printerResponseTimeout,
                };
            }
            else
            {
                httpClient = new HttpClient
                {
                    Timeout = printerResponseTimeout,
                };
            }

            container.Register(Component.For<IIppClient>().Instance(new IppClient(httpClient)));
        }
    }
}
