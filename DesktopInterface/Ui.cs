/*
 * Entry point of the desktop interface. Run sets the working directory and logging context, and
 * RunGui takes a lock file before starting a WPF application. The WPF Startup event builds the
 * Windsor container and resolves the components behind the tray app and UiService. The Exit event
 * disconnects UiService, and ShutdownFromUi, handed to UiService as its shutdown callback, is what
 * ends the application. Unhandled exceptions are logged and the WPF application is run again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Configuration;
using DesktopInterface.LockFile;
using DesktopInterface.Providers;
using DesktopInterface.Windows;
using Logging;
using NLog;
using Application = System.Windows.Application;

namespace DesktopInterface
{
    class Ui : IContainerAccessor
    {
        readonly Logger logger = LogManager.GetCurrentClassLogger();

        UiService uiService;
        Application wpfInstance;
        FlexiSpoolerServiceMonitor flexiSpoolerServiceMonitor;

        public IWindsorContainer Container { get; private set; }

        public void Run()
        {
            string executablePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Relative paths used later resolve against the executable's folder, not the folder
            // the process was started from.
            Directory.SetCurrentDirectory(executablePath);

            logger.Info($"Desktop Interface version [{Assembly.GetExecutingAssembly().GetName().Version}].");

            ActivityLogging.SetupActivityIdLayout();

            // Everything that follows, including the whole WPF run, happens inside this one
            // ActivityScope.
            using (new ActivityScope())
            {
                logger.Info("Working directory set to [" + executablePath + "].");
                logger.Info("System encoding set to [" + Encoding.Default.WebName + "].");

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                logger.LogDotNetEnvironment();

                RunGui();
            }
        }

        void RunGui()
        {
            var singleUserInstanceLockFileService = new SingleUserInstanceLockFileService(new LockFileService(new FileStreamWrapper()), new DirectoryWrapper(), new EnvironmentWrapper());

            // Run blocks until shutdown, so the lock stream stays open for the application's
            // lifetime. A null stream means the lock could not be taken.
            using (var stream = singleUserInstanceLockFileService.CreateLock())
            {
                if (stream == null)
                {
                    logger.Fatal("Initialization aborted. Desktop Interface may be already running.");

                    return;
                }
                InitializeWpfApplication();
            }
        }

        void InitializeWpfApplication()
        {
            logger.Info("Initializing Desktop Interface on WPF framework.");

            // OnExplicitShutdown keeps the application alive even with no windows open; only an
            // explicit Shutdown call ends it.
            wpfInstance = new WpfApplication
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
            };

            wpfInstance.Startup += (sender, args) =>
            {
                ApplicationInitialized();
            };

            wpfInstance.Exit += (sender, args) =>
            {
                uiService?.Disconnect();
            };

            // Blocks until the application shuts down.
            wpfInstance.Run();
        }

        void ApplicationInitialized()
        {
            BootstrapContainer();
            ResolveComponents();
        }

        void BootstrapContainer()
        {
            logger.Debug("Configuring and installing Castle Windsor.");

            // IoCContainer.Container is set before any installer runs, and configuration
            // components are installed before this assembly's own.
            Container = new WindsorContainer();

            // store reference for factory
            IoCContainer.Container = Container;

            // install configuration
            Container.Install(FromAssembly.Containing<Configuration.ConfigurationInstaller>());

            // install own components
            Container.Install(FromAssembly.This());
        }

        void ResolveComponents()
        {
            // Needs BootstrapContainer to have run first. Every service comes from the container
            // except the tray app and UiService, which are built here by hand.
            var userServer = Container.Resolve<RemoteProxies.IUserServer>();
            var dialogProvider = Container.Resolve<IDialogProvider>();
            var communicationClient = Container.Resolve<RemoteProxies.ICommunicationClient>();
            var httpAuthentication = Container.Resolve<IHttpAuthenticationFactory>();
            flexiSpoolerServiceMonitor = Container.Resolve<FlexiSpoolerServiceMonitor>();
            var receiveConfiguration = Container.Resolve<Configuration.IReceiveConfiguration>();
            var configuration = Container.Resolve<Configuration.IConfiguration>();
            var locationConfiguration = Container.Resolve<Configuration.ILocationConfiguration>();
            var ymqServices = Container.Resolve<Ymq.IServices>();
            var usernameService = Container.Resolve<UsernameService>();

            ITrayApp tray = new WinFormsTrayApp(Localization.Properties.Resources.ApplicationTitle.ReplaceProductName(configuration.Brand), locationConfiguration, receiveConfiguration, configuration, communicationClient, flexiSpoolerServiceMonitor, usernameService);

            // UiService receives ShutdownFromUi as its way to end the WPF application.
            uiService = new UiService(userServer, httpAuthentication, tray, ymqServices, dialogProvider, ShutdownFromUi, configuration, usernameService);
        }

        public void ShutdownFromUi()
        {
            // Dispatcher.Invoke runs the shutdown on the WPF UI thread, so callers on other
            // threads can use it, and it waits for that call to return.
            wpfInstance.Dispatcher.Invoke(() => { wpfInstance?.Shutdown(); });
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            const string errorMessage = "Unhandled exception encountered. Trying to reinitialize client.";

            // If even logging fails, the handler returns without running the application again.
            try
            {
                LogManager.GetCurrentClassLogger().Error(e.ExceptionObject as Exception, errorMessage);
            }
            catch (Exception)
            {
                return;
            }

            // Calls Run on the existing WPF application again after logging.
            wpfInstance?.Run();
        }
    }
}
