/*
 * Payload, result and status shapes for workspace requests; WorkspacePayload parses itself from
 * JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using BRAREREN.MatchPoint.Workspaces.Core.Models;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class WorkspacePayload
    {
        /// <summary>
        /// Writes and reads the enum by its name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ClientEventType EventType { get; set; }
        public string TenantUrl { get; set; }
        public string WorkspaceTypeKey { get; set; }
        /// <summary>
        /// Values are untyped objects, so their shape comes from the incoming JSON.
        /// </summary>
        public Dictionary<string, object> Values { get; set; }
        public int Lcid { get; set; }

        /// <summary>
        /// Any parse failure is rethrown as a plain Exception whose message quotes the original
        /// one, which stays attached as the inner exception.
        /// </summary>
        public static WorkspacePayload Deserialize(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<WorkspacePayload>(json);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to deserialize payload: '{ex.Message}'", ex);
            }
        }
    }

    public class WorkspaceResult
    {
        public WorkspaceResult(WorkspaceTypeConfigDTO config, Dictionary<string, object> fieldValues)
        {
            Config = config;
            FieldValues = fieldValues;
        }

        public WorkspaceTypeConfigDTO Config { get; set; }
        public Dictionary<string, object> FieldValues { get; set; }
    }

    /// <summary>
    /// Combines the workspace flag and basic web info with the workspace job and the provisioning
    /// job.
    /// </summary>
    public class WorkspaceStatus
    {
        public bool IsWorkspace { get; set; }
        public Dictionary<string, object> BasicWebInfo { get; set; }
        public WorkspaceJob WorkspaceJob { get; set; }
        public Common.Provisioning.ProvisioningJob ProvisioningJob { get; set; }
    }
}
