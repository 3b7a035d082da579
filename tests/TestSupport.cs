using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Configuration;
using System.IO;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Contracts;
using JobStores;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder, the settings the code reads (the appSettings), the container joined as the spooler joins it,
    /// and the processes and servers a test starts, stopped when it ends.
    /// </summary>
    public abstract class SpoolerTestBase : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, so no files carry over between tests.
        /// </summary>
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "fsp-" + Guid.NewGuid().ToString("N"));
        protected readonly WindsorContainer container = new WindsorContainer();
        /// <summary>
        /// Run in the order they were added when the test is disposed.
        /// </summary>
        protected readonly List<Action> stops = new List<Action>();

        protected SpoolerTestBase()
        {
            Directory.CreateDirectory(folder);
            // The appSettings are process-wide, which is also why test parallelization is disabled
            // for the assembly.
            ResetSettings();
            SetSetting("path", Path.Combine(folder, "JobStore"));
            SetSetting("locationsFileName", Path.Combine(folder, "locations.json"));
        }

        protected void Install(params Castle.MicroKernel.Registration.IWindsorInstaller[] installers)
        {
            // The typed factory facility must be in place before the installers that rely on it.
            container.AddFacility<TypedFactoryFacility>();
            container.Install(new Configuration.ConfigurationInstaller());
            container.Install(installers);
            container.Install(new Spooler.SpoolerInstaller());
        }

        protected static void SetSetting(string key, string value)
        {
            // Remove then Add, so setting a key twice replaces its value.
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
                // Reaches the private configuration system through reflection, so changes are seen
                // by code reading ConfigurationManager.
                var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var configuration = (System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
                return configuration.AppSettings.Settings;
            }
        }

        protected static readonly string repository = FindRepository();

        private static string FindRepository()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs until a folder holds stubs/printers; past the root, GetDirectoryName gives
            // null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(directory, "stubs", "printers")))
            {
                directory = Path.GetDirectoryName(directory);
            }

            return directory;
        }

        protected static int FreePort()
        {
            // Port 0 has the system choose; the listener is stopped again, so the port is free but
            // not reserved.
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
                // The connection succeeds only if something is listening on the port.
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
        /// A printer stand-in of stubs/printers on a free loopback port (or the given one), saving what it receives in spool.
        /// </summary>
        protected int StartPrinter(string script, string spool, int port = 0, string option = "")
        {
            port = port == 0 ? FreePort() : port;
            Start(new ProcessStartInfo(script.EndsWith(".py") ? "python3" : "sh", $"\"{Path.Combine(repository, "stubs", "printers", script)}\" {port} \"{spool}\" {option}"));
            Until(() => Listening(port));
            return port;
        }

        protected Process Start(ProcessStartInfo startInfo)
        {
            // Required for redirecting the spooler's output.
            startInfo.UseShellExecute = false;
            var process = Process.Start(startInfo);
            stops.Add(() =>
            {
                // SIGTERM: the spooler stops its services, ipp-printer.sh its ippeveprinter and D-Bus daemon.
                Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
                // A 10 s grace after SIGTERM, then a hard kill.
                if (!process.WaitForExit(10000))
                {
                    process.Kill();
                }
                process.Dispose();
            });
            return process;
        }

        /// <summary>
        /// An HTTP server on the prefix: answer writes the response to each request, which is then closed.
        /// </summary>
        protected void Serve(string prefix, Action<HttpListenerContext> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Closing the listener on dispose makes GetContextAsync throw, which ends the loop.
            stops.Add(listener.Close);
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // Requests are answered one at a time, each closed only after answer returns.
                    answer(context);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// The job's data and info in the job store, as the receiver leaves them; a new id unless it has one.
        /// </summary>
        protected async Task<Guid> AddJob(JobInfo jobInfo, byte[] data)
        {
            var jobStore = container.Resolve<IJobStore>();
            // Guid.Empty means the job has no id yet.
            jobInfo.Id = jobInfo.Id == Guid.Empty ? Guid.NewGuid() : jobInfo.Id;
            // The data stream is disposed before the info is saved, so the data is complete by the
            // time the info exists.
            using (var stream = jobStore.Create(jobInfo.Id))
            {
                await stream.WriteAsync(data, 0, data.Length);
            }
            await jobStore.Save(jobInfo.Id, jobInfo);
            return jobInfo.Id;
        }

        /// <summary>
        /// Waits until find gives something, for 30 s at most.
        /// </summary>
        protected static T Until<T>(Func<T> find)
        {
            var watch = Stopwatch.StartNew();
            T found;
            // default counts as not found: null, false and 0 all keep it waiting.
            while (EqualityComparer<T>.Default.Equals(found = find(), default))
            {
                // Fails the test after 30 s instead of waiting forever.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting.");
                Thread.Sleep(100);
            }
            return found;
        }

        public virtual void Dispose()
        {
            stops.ForEach(stop => stop());
            container.Dispose();
            try
            {
                // A folder still in use stays behind rather than failing the test.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
