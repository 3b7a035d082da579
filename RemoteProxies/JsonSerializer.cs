/*
 * Converts objects to UTF-8 JSON bytes and back for several serializer interfaces, and passes byte
 * arrays through unchanged in both directions. The constructor replaces Json.NET's process-wide
 * JsonConvert.DefaultSettings. Every later JsonConvert call then writes enums as strings and dates
 * as ISO, uses the CamelCaseExceptDictionaryKeysResolver contract resolver, and leaves out null
 * values.
 */
using System;
using System.Text;
using Common;
using Common.Extensions;
using DocumentStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using RestSharp.Serializers;
using Ymq;

namespace RemoteProxies
{
    public class JsonSerializer : IIndentedSerializer, Ymq.IDataSerializer, DocumentStore.IDataSerializer, ISerializer
    {
        public JsonSerializer()
        {
            JsonConvert.DefaultSettings = () =>
            {
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new StringEnumConverter());
                settings.ContractResolver = new CamelCaseExceptDictionaryKeysResolver();
                settings.Converters.Add(new IsoDateTimeConverter());
                settings.NullValueHandling = NullValueHandling.Ignore;
                return settings;
            };
            ContentType = "application/json";
        }

        public byte[] Serialize(object data)
        {
            // Without this check, Json.NET would write a byte[] as a base64 JSON string. Here raw
            // bytes go out as they are.
            return data as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        }

        public byte[] SerializeIndented(object data)
        {
            return data as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        public object Deserialize(byte[] data, Type type)
        {
            // Asking for byte[] returns the input bytes without parsing them.
            if (type == typeof(byte[]))
                return data;

            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type);
        }

        public T Deserialize<T>(byte[] data)
        {
            if (typeof(T) == typeof(byte[]))
                return (T)(object)data;

            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        public string RootElement { get; set; }
        public string Namespace { get; set; }
        public string DateFormat { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// The explicit ISerializer version returns JSON text rather than bytes, and it has no
        /// byte[] pass-through.
        /// </summary>
        string ISerializer.Serialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }
    }
}
