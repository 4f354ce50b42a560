/*
 * Flattens a tracked resource into an API payload with its change token, webhook subscription
 * data, trigger count and last-processed info. When the resource itself has no LastProcessedOn,
 * the newest trigger supplies the displayed values, so Triggers must be loaded for both the
 * fallback and the count.
 */
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using System;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Api.Payloads
{
    public class ApiResource
    {
        public string Url { get; set; }
        public ResourceType ResourceType { get; set; }

        public string ChangeToken { get; set; }
        public DateTime? LastProcessedOn { get; set; }
        public int? LastProcessedJobId { get; set; }

        public string WebHookSubscriptionId { get; set; }
        public DateTime? WebHookExpirationDate { get; set; }

        public int TriggerCount { get; set; }

        public static ApiResource FromResource(Resource resource)
        {
            var lastProcessedOn = resource.LastProcessedOn;
            var lastProcessedJobId = resource.LastProcessedJobId;

            // Both values are replaced together from the trigger, even if the resource had a job
            // id; for example, with LastProcessedOn null and triggers with ids 3 and 7,
            // ProcessedOn and JobId come from trigger 7. No triggers leaves both as stored on the
            // resource.
            if (lastProcessedOn == null)
            {
                // Use the newest trigger to display
                var lastTrigger = resource.Triggers?
                    .OrderByDescending(t => t.Id)
                    .Take(1)
                    .FirstOrDefault();

                if (lastTrigger != null)
                {
                    lastProcessedOn = lastTrigger.ProcessedOn;
                    lastProcessedJobId = lastTrigger.JobId;
                }
            }

            return new ApiResource
            {
                Url = resource.ResourceUrl,
                ResourceType = resource.ResourceType,
                ChangeToken = resource.ChangeToken,
                LastProcessedOn = lastProcessedOn,
                LastProcessedJobId = lastProcessedJobId,
                WebHookSubscriptionId = resource.WebHookSubscriptionId,
                WebHookExpirationDate = resource.WebHookExpirationDate,
                TriggerCount = resource.Triggers?.Count ?? 0,
            };
            
        }
    }
}
