/*
 * JSON body of a webhook subscription, used both for the request that is sent and for the result
 * that is returned.
 */
using System;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public class SubscriptionModel
    {
        #region Json Properties
        /// <summary>
        /// Null Id, clientState and resource are left out of the JSON, so a new request carries no
        /// id; ExpirationDateTime is non-nullable and is always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "clientState", NullValueHandling = NullValueHandling.Ignore)]
        public string ClientState { get; set; }

        [JsonProperty(PropertyName = "expirationDateTime")]
        public DateTime ExpirationDateTime { get; set; }

        [JsonProperty(PropertyName = "notificationUrl")]
        public string NotificationUrl { get; set; }

        [JsonProperty(PropertyName = "resource", NullValueHandling = NullValueHandling.Ignore)]
        public string Resource { get; set; }
        #endregion
    }
}
