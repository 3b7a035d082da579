using System;
using System.Reflection;
using System.Configuration;
using System.IO;
using System.Text;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Common;
using Configuration;
using DriveUtilities;
using JobStores;
using Newtonsoft.Json;
using Performance;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder, the settings the code reads (the appSettings)
    /// and the container joined as the spooler joins it.
    /// </summary>
    public abstract class SpoolerTestBase : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "fsp-" + Guid.NewGuid().ToString("N"));
        protected readonly WindsorContainer container = new WindsorContainer();

        protected SpoolerTestBase()
        {
            Directory.CreateDirectory(folder);
            ResetSettings();
            SetSetting("path", Path.Combine(folder, "JobStore"));
            SetSetting("locationsFileName", Path.Combine(folder, "locations.json"));
        }

        protected void Install(params Castle.MicroKernel.Registration.IWindsorInstaller[] installers)
        {
            container.AddFacility<TypedFactoryFacility>();
            container.Install(new Configuration.ConfigurationInstaller());
            container.Install(installers);
            container.Register(
                Component.For<IPerformance>().ImplementedBy<ProcessPerformance>(),
                Component.For<IDriveUtilities>().ImplementedBy<DriveSpace>(),
                Component.For<ISpaceChecker>().ImplementedBy<SpaceChecker>().LifestyleTransient(),
                Component.For<ISpaceCheckerFactory>().AsFactory(),
                Component.For<IEventLogState>().ImplementedBy<EventLogState>());
            if (!container.Kernel.HasComponent(typeof(DocumentStore.IDataSerializer)))
            {
                container.Register(Component.For<DocumentStore.IDataSerializer>().ImplementedBy<JsonDataSerializer>());
            }
        }

        protected static void SetSetting(string key, string value)
        {
            AppSettings.Remove(key);
            AppSettings.Add(key, value);
        }

        private static void ResetSettings() => AppSettings.Clear();

        // The appSettings of the test assembly's config file, as loaded by ConfigurationManager (Mono keeps them
        // in its configuration system and builds AppSettings from them at each call).
        private static KeyValueConfigurationCollection AppSettings
        {
            get
            {
                var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var configuration = (System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
                return configuration.AppSettings.Settings;
            }
        }

        public virtual void Dispose()
        {
            container.Dispose();
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    // Until RemoteProxies builds: the job store's serializer, JSON as RemoteProxies.JsonSerializer writes it.
    public class JsonDataSerializer : DocumentStore.IDataSerializer
    {
        public byte[] Serialize(object data) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));

        public T Deserialize<T>(byte[] data) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
    }
}
