using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Configuration;
using System.IO;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Configuration;
using JobStores;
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
            container.Install(new Spooler.SpoolerInstaller());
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

        protected static readonly string repository = FindRepository();

        private static string FindRepository()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "stubs", "printers")))
            {
                directory = Path.GetDirectoryName(directory);
            }

            return directory;
        }

        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits until find gives something, for 30 s at most.
        /// </summary>
        protected static T Until<T>(Func<T> find)
        {
            var watch = Stopwatch.StartNew();
            T found;
            while (EqualityComparer<T>.Default.Equals(found = find(), default))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting.");
                Thread.Sleep(100);
            }
            return found;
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
}
