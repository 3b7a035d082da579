using System.Collections.Generic;

namespace Configuration
{
    /// <summary>
    /// The configuration received from remote (the Controller, or for the Desktop Interface the spooler) and its persisted copy.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>
        /// A copy: changing it does not change the settings.
        /// </summary>
        Dictionary<string, string> RemoteConfiguration { get; }
        /// <summary>
        /// Leaves out keys that contain password or credentials.
        /// </summary>
        IDictionary<string, string> GetRedactedConfiguration();
        bool IsConfigurationPersisted();
        IDictionary<string, string> LoadPersistedConfiguration();
    }
}
