/*
 * Reads and writes the last remote configuration as string pairs; Exists tells whether Load can be
 * called.
 */
using System.Collections.Generic;

namespace Configuration
{
    public interface IConfigurationPersistence
    {
        bool Exists { get; }
        IDictionary<string, string> Load();
        void Save(IDictionary<string, string> configuration);
    }
}
