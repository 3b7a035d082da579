using System;
using Newtonsoft.Json.Serialization;

namespace Common.Extensions
{
    /// <summary>
    /// Camel-cases property names and leaves dictionary keys as they are.
    /// </summary>
    public class CamelCaseExceptDictionaryKeysResolver : CamelCasePropertyNamesContractResolver
    {
        protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
        {
            var contract = base.CreateDictionaryContract(objectType);
            // Identity key resolver: a key "JobId" stays "JobId" instead of becoming "jobId".
            contract.DictionaryKeyResolver = key => key;
            return contract;
        }
    }
}
