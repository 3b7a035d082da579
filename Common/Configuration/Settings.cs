/*
 * Serves every settings interface from one object. Each property reads its camelCase key first
 * from the remote dictionary, then from appSettings, and otherwise uses the default coded at the
 * property. A one-shot timer runs Refresh one second after construction, then again one
 * RemoteConfigurationRefreshInterval after each run ends. Refresh fetches from the provider and
 * saves the result, or, until remote values have been applied once, loads the saved copy. Apply
 * swaps in the new dictionary and reports the keys whose effective values differ. Values are
 * parsed on every read, so a change is visible at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Castle.MicroKernel;
using NLog;
using Ymq;

namespace Configuration
{
    /// <summary>
    /// The settings of the program: the appSettings of its config file (keys are the camelCase property names), overridden
    /// by the configuration pulled from the IRemoteConfigurationProvider, which is kept by the IConfigurationPersistence.
    /// Both are looked up in the container when needed, since they are registered after the configuration.
    /// </summary>
    public class Settings : IConfiguration, IDeliveryConfiguration, IReceiveConfiguration, IJobStoreConfiguration,
        ICommonConfiguration, IHttpConfiguration, IYmqConfiguration, IConfigurationProvider, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// MD5 gives 16 bytes, exactly what the Guid constructor needs, so a machine keeps the same
        /// id across restarts unless spoolerId is set.
        /// </summary>
        private static readonly Guid machineSpoolerId = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
        private readonly IKernel kernel;
        /// <summary>
        /// Armed for a single shot and re-armed at the end of each Refresh, so refreshes never
        /// overlap.
        /// </summary>
        private readonly Timer refreshTimer;
        /// <summary>
        /// Always replaced as a whole in Apply and never changed in place, so a read sees either
        /// the old dictionary or the new one.
        /// </summary>
        private Dictionary<string, string> remote = new Dictionary<string, string>();
        /// <summary>
        /// Once any configuration has been applied, a failed fetch keeps the current values instead
        /// of reloading the saved copy.
        /// </summary>
        private bool remoteApplied;
        /// <summary>
        /// Stays false until the first Refresh has finished, whether that run succeeded or failed.
        /// </summary>
        private bool refreshed;

        public Settings(IKernel kernel)
        {
            this.kernel = kernel;
            // The first run is due after one second; the infinite period turns off repeats.
            refreshTimer = new Timer(Refresh, null, TimeSpan.FromSeconds(1), System.Threading.Timeout.InfiniteTimeSpan);
        }

        public event Action<string[]> ConfigurationChanged;

        /// <summary>
        /// Every property passes its default to Get, and CallerMemberName passes its own name as
        /// the key; for example, BufferSize reads "bufferSize" and, if that is unset, gives 65536.
        /// </summary>
        public string[] ServerSpoolerAddresses => Get(new string[0]);
        public bool IsServer => Get(false);
        public string LastUsedPrintersFileName => Get("lastUsedPrinters.json");
        public Guid SpoolerId => Get(machineSpoolerId);
        public bool DumpMemoryOnCrash => Get(false);
        public int MaximumOfflinePrinters => Get(10);
        public int BufferSize => Get(65536);
        public Resolution PreviewResolution => Get(Resolution.Low);
        public bool AllowJobDeliveryCancellation => Get(true);
        public bool AllowJobDeliveryProgress => Get(true);
        public bool SaveTickets => Get(false);
        public int DesktopInterfacePort => Get(7403);
        public TimeSpan ConnectionLostTimeout => Get(TimeSpan.FromSeconds(10));
        public string WhoAmILocation => Get("whoami");
        public string Brand => Get("FlexiSpooler");
        public int JobStreamingBufferSize => Get(65536);
        public bool OfflinePrintEnabled => Get(false);
        public bool ServerDiscoveryEnabled => Get(false);
        public int ControllerPort => Get(7400);
        public bool UpdateLocations => Get(true);
        public int NumberOfRetriesInCommunication => Get(3);
        public int ControllerHttpRestApiPort => Get(7401);

        public bool CalculateJobSizeBeforeDelivery => Get(false);
        public TimeSpan CalculateJobSizeBeforeDeliveryTimeout => Get(TimeSpan.FromMinutes(5));
        public int DirectPrintRetryAttempts => Get(3);
        public TimeSpan DirectPrintRetryTimeout => Get(TimeSpan.FromSeconds(5));
        public bool IgnoreIppsMfdCertificateErrors => Get(true);
        public TimeSpan IppCancelStoppedJobInterval => Get(TimeSpan.FromMinutes(5));
        public TimeSpan IppPrintMonitoringInterval => Get(TimeSpan.FromSeconds(2));
        public TimeSpan IppPrintMonitoringTimeout => Get(TimeSpan.FromHours(1));
        public int IppPrinterConnectionTimeout => Get(30);
        public int IppPrinterResponseTimeout => Get(30);
        public string IppVersion => Get("1.1");
        public string JobDataDump => Get("JobDataDump");
        public string LdapAtCharReplacement => Get("");
        public int LprPrinterConnectionTimeout => Get(30);
        public int LprPrinterConnectionLingerTimeout => Get(0);
        public bool LprWaitForPrinterResponse => Get(true);
        public string OverrideDeliveryUrlTo => Get("");
        public int RawPrinterConnectionLingerTimeout => Get(0);
        public bool RemovePjlDminfoForHp => Get(false);
        public bool SavePrintedJobFiles => Get(false);
        public TimeSpan SecurePrintDeliveryTimeout => Get(TimeSpan.FromSeconds(10));

        public TimeSpan BillingCodesCacheExpiration => Get(TimeSpan.FromMinutes(10));
        public Encoding LprEncoding => Get(Encoding.UTF8);

        public int DiskSpaceCheckIntervalInSeconds => Get(60);
        public JobReplication JobReplication => Get(JobReplication.None);
        public long MinimumDiskSpaceRequired => Get(100L);
        public long MinimumDiskSpaceRequiredToResumeReception => Get(200L);
        public string Path => Get("JobStore");
        public string ReceivingFolder => Get("Receiving");
        public string ReplicationSharedFolder => Get("");
        /// <summary>
        /// A new NetworkCredential is built on each read, so callers never share one instance.
        /// </summary>
        public NetworkCredential ReplicationSharedFolderCredentials => Get(new NetworkCredential());
        public string SpoolerCleanerSchedule => Get("0 0 * * * ?");

        /// <summary>
        /// The explicit type argument is needed because null alone gives Get no type; an unset
        /// culture stays null.
        /// </summary>
        public string Culture => Get<string>(null);
        public TimeSpan NotificationWindowTimeout => Get(TimeSpan.FromSeconds(10));
        public TimeSpan ProcessingFinishedWindowTimeout => Get(TimeSpan.FromSeconds(5));

        public SecurityProtocolType HttpSecurityProtocols => Get(SecurityProtocolType.Tls12);
        public bool IgnoreCertificateChainError => Get(false);
        public int MaxConnections => Get(100);
        public bool Secure => Get(false);
        public int SpoolerPort => Get(7402);
        public TimeSpan Timeout => Get(TimeSpan.FromSeconds(100));
        public bool Compression => Get(false);

        public Encryption Encryption => Get(Encryption.Off);
        public string CertificateThumbprint => Get("");
        public string CertificateStore => Get("My");
        public bool ValidateServerCertificateHost => Get(false);

        public string LocationsFileName => Get("locations.json");
        public string[] DefaultLocationAddresses => Get(new[] { "127.0.0.1" });
        public bool DefaultLocationSpooling => Get(true);
        public DiscoveryMode DiscoveryMode => Get(DiscoveryMode.Manual);
        /// <summary>
        /// Used both as the delay between refreshes and as the longest wait for the provider's
        /// answer.
        /// </summary>
        public TimeSpan RemoteConfigurationRefreshInterval => Get(TimeSpan.FromSeconds(20));

        /// <summary>
        /// Returns a copy, so changes made by the caller never reach the live settings.
        /// </summary>
        public Dictionary<string, string> RemoteConfiguration => new Dictionary<string, string>(remote);

        /// <summary>
        /// Drops remote keys that contain "password" or "credentials" in any case, for example
        /// replicationSharedFolderCredentials; values from appSettings are never included.
        /// </summary>
        public IDictionary<string, string> GetRedactedConfiguration()
        {
            return remote.Where(p => p.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0
                                     && p.Key.IndexOf("credentials", StringComparison.OrdinalIgnoreCase) < 0)
                .ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// False when no persistence is registered in the container.
        /// </summary>
        public bool IsConfigurationPersisted() => Find<IConfigurationPersistence>()?.Exists ?? false;

        /// <summary>
        /// Null when nothing has been persisted, so callers must check before using the result.
        /// </summary>
        public IDictionary<string, string> LoadPersistedConfiguration() => IsConfigurationPersisted() ? Find<IConfigurationPersistence>().Load() : null;

        /// <summary>
        /// Stops future refreshes; a Refresh already running ignores the ObjectDisposedException
        /// when it tries to re-arm the timer.
        /// </summary>
        public void Dispose() => refreshTimer.Dispose();

        private void Refresh(object state)
        {
            try
            {
                Dictionary<string, string> configuration = null;
                // The provider is asked from the second refresh on: the first comes before the host has started it.
                var provider = refreshed ? Find<IRemoteConfigurationProvider>() : null;
                if (provider != null && !provider.OfflineMode)
                {
                    var getting = provider.GetConfiguration();
                    // Waits at most one interval; on timeout the late result is ignored, and a
                    // faulted task throws here and is handled by the catch below.
                    if (getting.Wait(RemoteConfigurationRefreshInterval))
                    {
                        configuration = getting.Result;
                    }
                }
                if (configuration != null)
                {
                    // A fresh configuration is saved before it is applied, so the saved copy
                    // matches what is in effect.
                    Find<IConfigurationPersistence>()?.Save(configuration);
                }
                else if (!remoteApplied)
                {
                    // Offline, or before the first successful fetch, the last saved copy is used
                    // instead.
                    var persisted = LoadPersistedConfiguration();
                    // The loaded IDictionary is copied into a Dictionary because Apply stores that
                    // type.
                    configuration = persisted == null ? null : new Dictionary<string, string>(persisted);
                }
                if (configuration != null)
                {
                    Apply(configuration);
                }
            }
            catch (Exception e)
            {
                // Any failure leaves the current values in place; only a debug line is logged.
                logger.Debug(e, "Remote configuration could not be loaded.");
            }
            finally
            {
                // Set in finally so that even a failed first run lets the next one ask the
                // provider.
                refreshed = true;
                try
                {
                    // Re-arms a single shot, which keeps one refresh at a time.
                    refreshTimer.Change(RemoteConfigurationRefreshInterval, System.Threading.Timeout.InfiniteTimeSpan);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void Apply(Dictionary<string, string> configuration)
        {
            // Swaps first, then compares old and new, so readers see the new values before
            // handlers run.
            var previous = remote;
            remote = configuration;
            remoteApplied = true;
            // Effective values are compared, with appSettings as the fallback; for example, old
            // {a:1} and new {a:1, b:2} report [b], and removing a remote key whose value equals
            // the appSettings one reports nothing.
            var changed = previous.Keys.Union(configuration.Keys)
                .Where(key => GetValue(previous, key) != GetValue(configuration, key))
                .ToArray();
            if (changed.Length > 0)
            {
                logger.Info($"Configuration changed: [{string.Join(", ", changed)}].");
                // Handlers receive the camelCase keys, as produced by GetKey.
                ConfigurationChanged?.Invoke(changed);
            }
        }

        /// <summary>
        /// Resolved on each call and only if registered, because the provider and persistence are
        /// registered after Settings; otherwise null is returned.
        /// </summary>
        private T Find<T>() where T : class => kernel.HasComponent(typeof(T)) ? kernel.Resolve<T>() : null;

        private static string GetValue(Dictionary<string, string> configuration, string key)
        {
            // A non-null remote value wins; otherwise the appSettings value is used, which is null
            // when the key is absent from both.
            return configuration.TryGetValue(key, out var value) && value != null ? value : System.Configuration.ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Only a missing value falls back to the default; a value that cannot be parsed throws to
        /// the caller of the property.
        /// </summary>
        private T Get<T>(T @default, [CallerMemberName] string propertyName = null)
        {
            var value = GetValue(remote, this.GetKey(propertyName));
            return value == null ? @default : (T)Parse(value, typeof(T));
        }

        private static object Parse(string value, Type type)
        {
            if (type == typeof(string))
            {
                return value;
            }
            if (type == typeof(string[]))
            {
                // For example, "a, b,,c" gives ["a", "b", "c"]: empty pieces are dropped and the
                // rest are trimmed.
                return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            }
            if (type.IsEnum)
            {
                // Case-insensitive, so "high" gives Resolution.High.
                return Enum.Parse(type, value, true);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(value);
            }
            if (type == typeof(TimeSpan))
            {
                // "90" gives 90 seconds and "1.5" gives 1.5 seconds; "00:01:30" is parsed as a
                // TimeSpan with the invariant culture.
                return value.Contains(":") ? TimeSpan.Parse(value, CultureInfo.InvariantCulture) : TimeSpan.FromSeconds(double.Parse(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Encoding))
            {
                return Encoding.GetEncoding(value);
            }
            if (type == typeof(NetworkCredential))
            {
                var separator = value.IndexOf(':');
                // Splits at the first colon only, so "user:pa:ss" gives user "user" and password
                // "pa:ss".
                return separator < 0 ? new NetworkCredential(value, "") : new NetworkCredential(value.Substring(0, separator), value.Substring(separator + 1));
            }
            // Remaining types such as int, long and bool use Convert.ChangeType with the invariant
            // culture, so "1.5" never reads as 15.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
