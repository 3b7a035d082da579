using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Configuration
{
    /// <summary>
    /// Keeps the last remote configuration in a JSON file, keys as received.
    /// </summary>
    public class ConfigurationPersistence : IConfigurationPersistence
    {
        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver() };
        private readonly FileInfo file;

        public ConfigurationPersistence(FileInfo file)
        {
            this.file = file;
        }

        public bool Exists => File.Exists(file.FullName);

        public IDictionary<string, string> Load()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file.FullName), serializerSettings);
        }

        public void Save(IDictionary<string, string> configuration)
        {
            File.WriteAllText(file.FullName, JsonConvert.SerializeObject(configuration, Formatting.Indented, serializerSettings));
        }
    }
}
