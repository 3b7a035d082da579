using System;

namespace Configuration
{
    /// <summary>
    /// A group of settings; ConfigurationChanged hands the keys (see GetKey) whose values have changed.
    /// </summary>
    public interface IConfigurationSection
    {
        /// <summary>
        /// Raised from the refresh timer's thread, with all changed keys at once.
        /// </summary>
        event Action<string[]> ConfigurationChanged;
    }
}
