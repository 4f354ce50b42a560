/*
 * Generic wrapper for JSON responses whose items sit in a top-level "value" array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public class ResponseModel<T>
    {
        #region Json Properties
        [JsonProperty(PropertyName = "value")]
        public List<T> Value { get; set; }

        #endregion
    }
}
