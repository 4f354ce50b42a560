/*
 * Writes a HubResult as JSON, reusing ConfigResultJsonConverter.WriteCommonValues for the shared
 * fields. It then adds the raw hub config, the user information and the user config before closing
 * the object, and does not support reading.
 */
using BRAREREN.MatchPoint.Config.Core.Services.Hub;
using Newtonsoft.Json;
using System;

namespace BRAREREN.MatchPoint.Config.Core.Serialization
{
    public class HubResultJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return typeof(HubResult).IsAssignableFrom(type);
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) return;
            var result = (HubResult)value;
            ConfigResultJsonConverter.WriteCommonValues(writer, result, serializer);
            // The hub config is named "hubConfig" here, not "config", which is the same name
            // ConfigJsonConverter gives a stored value.
            writer.WritePropertyName("hubConfig");
            writer.WriteRawValue(result.Config as string);
            writer.WritePropertyName(ToLowerCamelCase(nameof(result.UserInformation)));
            serializer.Serialize(writer, result.UserInformation);
            writer.WritePropertyName(ToLowerCamelCase(nameof(result.UserConfig)));
            serializer.Serialize(writer, result.UserConfig, typeof(ConfigurationResult));
            writer.WriteEndObject();
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Lowercases only the first letter, so "UserInformation" becomes "userInformation".
        /// </summary>
        private static string ToLowerCamelCase(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
