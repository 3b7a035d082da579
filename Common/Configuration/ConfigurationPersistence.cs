/*
 * Stores the remote configuration as an indented JSON object of string pairs in one file, and
 * reads it back the same way.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Configuration
{
    /// <summary>
    /// Keeps the last remote configuration in a JSON file, keys as received.
    /// </summary>
    public class ConfigurationPersistence : IConfigurationPersistence
    {
        private readonly FileInfo file;

        public ConfigurationPersistence(FileInfo file)
        {
            this.file = file;
        }

        /// <summary>
        /// This is checked on each call, so a file deleted after construction shows as absent.
        /// </summary>
        public bool Exists => File.Exists(file.FullName);

        public IDictionary<string, string> Load()
        {
            // The whole file is read and parsed, so callers check Exists first; a missing file
            // makes ReadAllText throw.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file.FullName));
        }

        public void Save(IDictionary<string, string> configuration)
        {
            // Replaces the entire file content, so keys absent from the new dictionary disappear
            // from the saved copy.
            File.WriteAllText(file.FullName, JsonConvert.SerializeObject(configuration, Formatting.Indented));
        }
    }
}
