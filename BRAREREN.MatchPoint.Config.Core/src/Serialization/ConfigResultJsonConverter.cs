/*
 * Writes a ConfigurationResult as JSON. WriteCommonValues opens the object and writes the shared
 * fields, and WriteJson then adds the config text raw and closes the object. Because
 * WriteCommonValues is public and leaves the object open, HubResultJsonConverter reuses it and
 * appends its own properties. Every caller must finish with WriteEndObject.
 */
using BRAREREN.MatchPoint.Config.Core.Services.Hub;
using Newtonsoft.Json;
using System;

namespace BRAREREN.MatchPoint.Config.Core.Serialization
{
    public class ConfigResultJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return typeof(ConfigurationResult).IsAssignableFrom(type);
        }


        /// <summary>
        /// Writes key, changeToken, changeTriggers, created, versionNumber, subscriptionManager and
        /// licenseInformation in this fixed order, with the object still open afterwards.
        /// </summary>
        public static void WriteCommonValues(JsonWriter writer, ConfigurationResult value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.Key)));
            serializer.Serialize(writer, value.Key);
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.ChangeToken)));
            serializer.Serialize(writer, value.ChangeToken);
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.ChangeTriggers)));
            serializer.Serialize(writer, value.ChangeTriggers);
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.Created)));
            serializer.Serialize(writer, value.Created);
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.VersionNumber)));
            serializer.Serialize(writer, value.VersionNumber);
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.SubscriptionManager)));
            serializer.Serialize(writer, value.SubscriptionManager);
            writer.WritePropertyName(ToLowerCamelCase(nameof(value.LicenseInformation)));
            serializer.Serialize(writer, value.LicenseInformation);
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) return;
            var result = (ConfigurationResult)value;
            WriteCommonValues(writer, result, serializer);
            writer.WritePropertyName(ToLowerCamelCase(nameof(result.Config)));
            // The as cast yields a string only when Config holds one, and that text goes into the
            // output unchanged, so it must be valid JSON.
            writer.WriteRawValue(result.Config as string);
            writer.WriteEndObject();
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }


        private static string ToLowerCamelCase(string name)
        {
            // Changes only the first letter, for example "LicenseInformation" becomes
            // "licenseInformation".
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
