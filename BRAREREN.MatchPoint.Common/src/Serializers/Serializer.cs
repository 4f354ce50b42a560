/*
 * Serializes objects to JSON with enums written as names, camel-cased properties and dictionary
 * keys left unchanged.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BRAREREN.MatchPoint.Common.Serializers
{
    public class Serializer
    {
        public static string SerializeObject(object value, IList<JsonConverter> additionalConverters = null)
        {
            var converters = new List<JsonConverter>
            {
                new StringEnumConverter()
            };

            // Extra converters come after StringEnumConverter, and Json.NET uses the first
            // converter that can handle a type, so enums still go through the string converter.
            if (additionalConverters != null)
            {
                converters.AddRange(additionalConverters);
            }

            return JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                Converters = converters,
                ContractResolver = new CamelCaseExceptDictionaryKeysResolver()
            });
        }
    }
}
