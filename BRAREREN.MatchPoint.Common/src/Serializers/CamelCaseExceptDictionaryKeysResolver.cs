/*
 * Json.NET resolver that camel-cases property names but writes dictionary keys as stored, e.g. key
 * "GroupId" stays "GroupId" while a property GroupId becomes "groupId".
 */
using System;
using Newtonsoft.Json.Serialization;

namespace BRAREREN.MatchPoint.Common.Serializers
{
    public class CamelCaseExceptDictionaryKeysResolver : CamelCasePropertyNamesContractResolver
    {
        protected override JsonDictionaryContract CreateDictionaryContract(Type objectType)
        {
            var contract = base.CreateDictionaryContract(objectType);
            contract.DictionaryKeyResolver = propertyName => propertyName;
            return contract;
        }
    }
}
