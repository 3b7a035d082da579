/*
 * Sets a resolver that camel-cases property names but keeps dictionary keys unchanged, and returns
 * the same settings for chaining.
 */
using Newtonsoft.Json;

namespace Common.Extensions
{
    public static class JsonSerializerSettingsExtensions
    {
        public static JsonSerializerSettings IgnoreDictionaryKeys(this JsonSerializerSettings settings)
        {
            settings.ContractResolver = new CamelCaseExceptDictionaryKeysResolver();
            return settings;
        }
    }
}
