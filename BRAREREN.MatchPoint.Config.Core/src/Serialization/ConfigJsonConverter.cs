/*
 * Newtonsoft.Json converter that writes a stored Config as a JSON object and does not support
 * reading. Key, changeToken, created, versionNumber and id are serialized normally. The stored
 * Value is embedded unparsed under "hubConfig", so it must already be valid JSON text, while
 * Version and TenantId are not written.
 */
using BRAREREN.MatchPoint.Config.Core.Database.Models;
using Newtonsoft.Json;
using System;

namespace BRAREREN.MatchPoint.Config.Core.Serialization
{
    public class ConfigJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return typeof(Database.Models.Config).IsAssignableFrom(type);
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) return;
            var config = (Database.Models.Config)value;
            writer.WriteStartObject();
            writer.WritePropertyName(ToLowerCamelCase(nameof(config.Key)));
            serializer.Serialize(writer, config.Key);
            writer.WritePropertyName(ToLowerCamelCase(nameof(config.ChangeToken)));
            serializer.Serialize(writer, config.ChangeToken);
            writer.WritePropertyName(ToLowerCamelCase(nameof(config.Created)));
            serializer.Serialize(writer, config.Created);
            writer.WritePropertyName(ToLowerCamelCase(nameof(config.VersionNumber)));
            serializer.Serialize(writer, config.VersionNumber);
            writer.WritePropertyName(ToLowerCamelCase(nameof(config.Id)));
            serializer.Serialize(writer, config.Id);
            writer.WritePropertyName("hubConfig");
            // The text is inserted as is; for example the placeholder {"useDefaultConfig": true}
            // appears as a nested object rather than as a quoted string.
            writer.WriteRawValue(config.Value);
            writer.WriteEndObject();
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Lowercases only the first character, so "ChangeToken" becomes "changeToken" and
        /// "VersionNumber" becomes "versionNumber".
        /// </summary>
        private static string ToLowerCamelCase(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
