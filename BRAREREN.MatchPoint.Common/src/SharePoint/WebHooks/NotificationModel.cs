/*
 * Shape of one webhook notification read from JSON, mapping its camel-case field names onto these
 * properties.
 */
using System;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public class NotificationModel
    {
        #region Json Properties
        [JsonProperty(PropertyName ="subscriptionId")]
        public string SubscriptionId { get; set; }
        [JsonProperty(PropertyName ="clientState")]
        public string ClientState { get; set; }
        /// <summary>
        /// Non-nullable, so a payload that lacks this field leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty(PropertyName = "expirationDateTime")]
        public DateTime ExpirationDateTime { get; set; }
        [JsonProperty(PropertyName = "resource")]
        public string Resource { get; set; }
        [JsonProperty(PropertyName = "tenantId")]
        public string TenantId { get; set; }
        [JsonProperty(PropertyName = "siteUrl")]
        public string SiteUrl { get; set; }
        [JsonProperty(PropertyName = "webId")]
        public string WebId { get; set; }
        #endregion
    }
}
