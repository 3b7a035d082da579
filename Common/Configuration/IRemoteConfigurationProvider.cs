using System.Collections.Generic;
using System.Threading.Tasks;

namespace Configuration
{
    /// <summary>
    /// Where the remote configuration comes from (ServerProxy in the spooler, SpoolerProxy in the Desktop Interface).
    /// </summary>
    public interface IRemoteConfigurationProvider
    {
        /// <summary>
        /// When true, Settings does not ask for a configuration and keeps its current values or the
        /// persisted copy.
        /// </summary>
        bool OfflineMode { get; }
        Task<Dictionary<string, string>> GetConfiguration();
    }
}
