/*
 * Request and webhook payload shapes for workspace approval and notification. WorkspaceRequestDTO
 * keeps its Guid out of the JSON and writes a short string form instead, filled in just before
 * serialization.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Workspaces.Core.Models;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class WorkspaceApprovalPayload
    {
        public string Comment;
        public WorkspacePayload Payload;
        public string TargetWebUrl;
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class WorkspaceRequestDTO
    {
        [JsonIgnore]
        public Guid Guid;
        public string WorkspaceUrl;
        public DateTime? Created;
        public DateTime? Modified;
        public ApprovalState ApprovalState;
        public string Comment;
        public IdentityDTO Requestor;
        public IdentityDTO Reviewer;
        public WorkspacePayload Payload;
        public IdentityDTO[] Approvers;
        public string ShortGuid { get; private set; }

        /// <summary>
        /// Json.NET calls this before writing the object, so ShortGuid always mirrors the current
        /// Guid. An unset Guid is encoded as Guid.Empty. The private setter leaves this callback as
        /// the only place that sets it.
        /// </summary>
        [OnSerializing]
        void SetGuid(StreamingContext context)
        {
            this.ShortGuid = GuidUtil.ToShortString(this.Guid);
        }
    }
}

namespace BRAREREN.MatchPoint.Workspaces.Core.Webhooks
{
    internal class UserInfo
    {
        public string Upn;
    }

    /// <summary>
    /// Internal body sent for webhook events; Values and NewValues are two separate sets of named
    /// values.
    /// </summary>
    internal class WebhookPayload
    {
        public WebhookEventType EventType { get; set; }
        public string SiteUrl { get; set; }
        public bool UseCurrentSite { get; set; }
        public int Lcid { get; set; }
        public WorkspaceTypeConfigDTO Config { get; set; }
        public Dictionary<string,object> Values { get; set; }
        public Dictionary<string,object> NewValues { get; set; }
        public UserInfo User { get; set; }
    }
}
