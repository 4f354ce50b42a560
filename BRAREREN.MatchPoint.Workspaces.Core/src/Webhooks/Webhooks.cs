/*
 * Posts workspace events as JSON to a configured webhook URL and, for the three Before events,
 * reads validation results back. Execute builds the body with CreateJsonPayload, forwards only the
 * caller's Cookie header, and returns null for every other event type. WebhooksConfig.UseArrays
 * picks the payload shape: value dictionaries go out either as JSON objects or as lists of
 * key/value pairs. BeforeCreate answers use a subtype that adds a workspace URL.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Serializers;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace BRAREREN.MatchPoint.Workspaces.Core.Webhooks
{
    /// <summary>
    /// One dictionary entry turned into an object with Key and Value properties, so it serializes
    /// as an array element.
    /// </summary>
    class WebhookKeyValuePair
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
    /// <summary>
    /// Carries the same properties that CreateJsonPayload sets on WebhookPayload, except that
    /// Values and NewValues are lists of pairs instead of dictionaries.
    /// </summary>
    class WebhookPayloadWithArrays
    {
        public WebhookEventType EventType { get; set; }
        public string SiteUrl { get; set; }
        public bool UseCurrentSite { get; set; }
        public int Lcid { get; set; }
        public WorkspaceTypeConfigDTO Config { get; set; }
        public List<WebhookKeyValuePair> Values { get; set; }
        public List<WebhookKeyValuePair> NewValues { get; set; }
        public UserInfo User { get; set; }
    }

    public class BeforeWebhookResponse : IWebhookResponse
    {
        /// <summary>
        /// Starts empty, so a response body that omits this property still gives a dictionary
        /// rather than null.
        /// </summary>
        public Dictionary<string, string> ValidationResults { get; set; } = new Dictionary<string, string>(); 
    }

    public class BeforeCreateWebhookResponse : BeforeWebhookResponse
    {
        /// <summary>
        /// Filled only from BeforeCreate responses, which are the only ones deserialized into this
        /// type.
        /// </summary>
        public string WorkspaceUrl { get; set; }
    }


    class Webhook
    {
        /// <summary>
        /// The payload is built before the try, so its errors are not wrapped. After the body is
        /// written, the call blocks on the response. For BeforeCreate, BeforeUpdate and
        /// BeforeDelete it returns the deserialized body; other events fall through to null. A
        /// WebException is rethrown as a plain Exception whose message is "WebHook: " followed by
        /// the status and message.
        /// </summary>
        public static IWebhookResponse Execute(WebhookEventType eventType, WebhooksConfig webhooksConfig, string workspaceUrl, bool useCurrentSite, WorkspaceTypeConfigDTO workspaceConfig, WebHeaderCollection headers, Dictionary<string, object> itemValues, Dictionary<string, object> newValues, int lcid, string userName)
        {
            var jsonPayload = CreateJsonPayload(eventType, workspaceUrl, workspaceConfig, itemValues, newValues, lcid, userName, useCurrentSite, webhooksConfig.UseArrays);

            try
            {
                var request = WebRequest.Create(webhooksConfig.Url);
                request.Method = "POST";
                // Default headers are dropped and only the incoming Cookie value is copied, so the
                // webhook is called with the user's cookies.
                request.Headers.Clear();
                request.Headers.Set("Cookie", headers.Get("Cookie"));
                request.ContentType = "application/json";

                using (var stream = request.GetRequestStream())
                {
                    using (var strWriter = new StreamWriter(stream))
                    {
                        strWriter.Write(jsonPayload);
                    }
                }

                // GetResponse throws WebException on error status codes, and the catch below
                // reports those.
                using (var resp = request.GetResponse())
                {
                    switch (eventType)
                    {
                        case WebhookEventType.BeforeCreate:
                        case WebhookEventType.BeforeUpdate:
                        case WebhookEventType.BeforeDelete:
                            // A missing body raises a plain Exception, which is not a WebException
                            // and so passes the catch unchanged.
                            using (var stream = resp.GetResponseStream() ?? throw new Exception("Validation endpoint did not return required body in the response."))
                            using (var sr = new System.IO.StreamReader(stream))
                            {
                                var result = sr.ReadToEnd();
                                // BeforeUpdate and BeforeDelete answers carry only validation
                                // results; BeforeCreate also reads WorkspaceUrl.
                                return eventType == WebhookEventType.BeforeCreate
                                    ? JsonConvert.DeserializeObject<BeforeCreateWebhookResponse>(result)
                                    : JsonConvert.DeserializeObject<BeforeWebhookResponse>(result);
                            }
                    }
                }
            }
            catch (WebException ex)
            {
                throw new Exception("WebHook: " + ex.Status + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// In both shapes, null itemValues or newValues stay null, and the user name goes through
        /// Util.CheckClaimsUser before it is sent as Upn. In the array shape, {"a":1} becomes
        /// [{"Key":"a","Value":1}].
        /// </summary>
        private static string CreateJsonPayload(WebhookEventType eventType, string workspaceUrl, WorkspaceTypeConfigDTO workspaceConfig, Dictionary<string, object> itemValues, Dictionary<string, object> newValues, int lcid, string userName, bool useCurrentSite, bool iCantParseDictionaries = false)
        {
            if (iCantParseDictionaries)
            {
                List<WebhookKeyValuePair> itemValuesList = null;
                if (itemValues != null)
                {
                    itemValuesList = itemValues.Select(v => new WebhookKeyValuePair { Key = v.Key, Value = v.Value })
                        .ToList();
                }

                List<WebhookKeyValuePair> newValuesList = null;
                if (newValues != null)
                {
                    newValuesList = newValues.Select(v => new WebhookKeyValuePair { Key = v.Key, Value = v.Value })
                        .ToList();
                }
                return Serializer.SerializeObject(new WebhookPayloadWithArrays
                {
                    EventType = eventType,
                    SiteUrl = workspaceUrl,
                    Lcid = lcid,
                    Config = workspaceConfig,
                    Values = itemValuesList,
                    NewValues = newValuesList,
                    UseCurrentSite = useCurrentSite,
                    User = new UserInfo
                    {
                        Upn = Util.CheckClaimsUser(userName)
                    }
                }
                , null);
            }
            else
            {
                return Serializer.SerializeObject(new WebhookPayload
                {
                    EventType = eventType,
                    SiteUrl = workspaceUrl,
                    Lcid = lcid,
                    Config = workspaceConfig,
                    Values = itemValues,
                    NewValues = newValues,
                    UseCurrentSite = useCurrentSite,
                    User = new UserInfo
                    {
                        Upn = Util.CheckClaimsUser(userName)
                    }
                }
                    , null);
            }


        }
    }
}
