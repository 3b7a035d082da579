using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Configuration;
using JobDeliverer;
using JobModifier;
using JobStores;
using Logging;
using NLog;
using RemoteProxies;
using Services;

namespace Spooler
{
    /// <summary>
    /// The spooler service's start: joins the assemblies in the container, hosts the Web API controllers on the spooler
    /// port, starts the Desktop Interface server and the spooler services, and stops them on SIGINT (Ctrl+C) or SIGTERM.
    /// </summary>
    public static class Program
    {
        private static readonly TimeSpan devicesExpiry = TimeSpan.FromMinutes(5);

        private static int Main()
        {
            // The install root, the parent of the binaries' folder: PreviewRenderer resolves the job store against it.
            var binaries = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so it is trimmed first; otherwise
            // GetDirectoryName would give the binaries folder itself. For example,
            // "/opt/spooler/bin/" gives "/opt/spooler".
            Directory.SetCurrentDirectory(Path.GetDirectoryName(binaries.TrimEnd(Path.DirectorySeparatorChar)));
            ActivityLogging.SetupActivityIdLayout();
            // The full path is needed because the current directory is no longer the binaries
            // folder.
            LogManager.Setup().LoadConfigurationFromFile(Path.Combine(binaries, "NLog.config"));
            var logger = LogManager.GetCurrentClassLogger();
            // A thrown object that is not an Exception is logged with a null exception.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => logger.Fatal(e.ExceptionObject as Exception, "Unhandled exception.");
            // The signal handlers are set up before the container is built, so the startup wait
            // below can also end on a signal. If Mono.Posix cannot be loaded, the process fails
            // here, before anything starts.
            var stopSignal = StopSignal();

            using (var container = new WindsorContainer())
            {
                // This must come before the installers, because their AsFactory registrations need
                // the facility.
                container.AddFacility<TypedFactoryFacility>();
                container.Install(new ConfigurationInstaller());
                container.Install(new RemoteProxiesInstaller(), new JobStoreInstaller(), new JobDelivererInstaller(),
                    new JobModifierInstaller(), new ServicesInstaller(), new SpoolerInstaller());
                container.Resolve<IServerCache>().InitializesDevices(container.Resolve<IServerProxy>().LoadDevices, devicesExpiry);

                // This is nested inside the container's using, so the listener closes before the
                // container disposes its components.
                using (var webApi = new WebApiHost(container, container.Resolve<IHttpConfiguration>()))
                {
                    webApi.Start();
                    var uiProxy = container.Resolve<IUiProxy>();
                    uiProxy.Start();
                    var spooler = container.Resolve<ISpoolerService>();
                    var starting = spooler.Start();
                    // If the stop signal arrives first, the start result is not examined. A start
                    // that throws surfaces here as an AggregateException.
                    if (Task.WhenAny(starting, stopSignal).Result == starting && !starting.Result)
                    {
                        logger.Error("The spooler services could not be started.");
                        return 1;
                    }

                    logger.Info("FlexiSpooler started.");
                    // This blocks the main thread until SIGINT or SIGTERM.
                    stopSignal.Wait();
                    logger.Info("Stopping FlexiSpooler.");
                    // The spooler services stop first, then the UI proxy; the Web API is closed
                    // afterwards by the using.
                    spooler.Stop().Wait();
                    uiProxy.Stop();
                }
            }

            // This flushes the NLog targets before the process exits.
            LogManager.Shutdown();
            return 0;
        }

        // Mono's UnixSignal (Mono.Posix, part of Mono), looked up at run time: the build references no Mono assembly.
        private static Task StopSignal()
        {
            var posix = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            var unixSignal = posix.GetType("Mono.Unix.UnixSignal");
            var signum = posix.GetType("Mono.Unix.Native.Signum");
            // This is a typed UnixSignal[], not an object[]. GetMethod below matches WaitAny by
            // this array type.
            var signals = Array.CreateInstance(unixSignal, 2);
            signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGINT")), 0);
            signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGTERM")), 1);
            var waitAny = unixSignal.GetMethod("WaitAny", new[] { signals.GetType() });
            // The task completes on the first of the two signals and holds a pool thread until
            // then.
            return Task.Run(() => waitAny.Invoke(null, new object[] { signals }));
        }
    }
}
