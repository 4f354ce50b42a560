/*
 * Plain data shapes for workspace type configuration, role assignments and form fields, read and
 * written with Json.NET. ConfigDTO bundles one WorkspaceTypeConfigDTO with the role assignments
 * and the current user's permissions. WorkspaceTypeConfigDTO nests provisioning, creation,
 * webhook, approval and metadata settings and an array of ConfigField entries. Classes marked with
 * ItemNullValueHandling.Ignore leave null members out of their JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Workspaces.Core.Models;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ConfigDTO
    {
        public RoleAssignment[] RoleAssignments;
        public PermissionMask CurrentUserPermissions;
        public WorkspaceTypeConfigDTO Config;
        public DateTime? Modified;
    }

    public class RoleAssignment
    {
        public string RoleKey;
        public string RoleName;
        public IdentityDTO[] Identities;
    }

    public class IdentityDTO
    {
        public IdentityType Type;
        public string Key;
        public string Name;
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class MetadataIntegrationConfig
    {
        public string ConfigKey { get; set; }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ApprovalWorkflow
    {
        public bool IsEnabled { get; set; }
        public string WebhookUrl { get; set; }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class WorkspaceTypeConfigDTO
    {
        public string TypeKey;
        public MuiString Label;
        public MuiString Description;
        public ProvisioningConfig ProvisioningConfig;
        public ConfigField[] Fields;
        public CreationOptions CreationOptions;
        public string ParentTermId;
        public WebhooksConfig Webhooks;
        /// <summary>
        /// Deletion stays off unless the stored config sets this to true.
        /// </summary>
        public bool AllowDelete = false;
        public ApprovalWorkflow ApprovalWorkflow;
        /// <summary>
        /// Declared dynamic, so Json.NET fills it with whatever JSON arrives, without a fixed
        /// schema.
        /// </summary>
        public dynamic AdditionalProps;
        public string LogoUrl;
        public MetadataIntegrationConfig MetadataIntegration;
        public MuiString Category;
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class CreationOptions
    {
        public string BaseTemplate;
        public string TeamsTemplate;
        /// <summary>
        /// Stays 0 when the JSON has no value, since int cannot be null.
        /// </summary>
        public int Lcid;
        public List<string> AdditionalApps;
        public bool ReloadOnUpdate;
        public bool UseExistingList;
        public string ManagedPath;
        public UrlGenerationOption UrlGeneration;
        /// <summary>
        /// Nullable, so an absent setting stays null and is left out of the JSON instead of being
        /// written as false.
        /// </summary>
        public bool? HideGroupFromAddressLists;
    }

    public class UrlGenerationOption
    {
        public UrlGenerationMode Mode { get; set; }
        public string Pattern { get; set; }
        public string Key { get; set; }
    }

    public class ProvisioningConfig
    {
        public string TemplateWebUrl;
        public string TemplateContainer;
        /// <summary>
        /// Each key maps to several template names.
        /// </summary>
        public Dictionary<string, string[]> TemplateNames;
        public Dictionary<string, string> CustomParameters;
    }

    public class WebhooksConfig
    {
        public string Url;
        public bool UseArrays;
    }

    public class ConfigField : IFieldSpec
    {
        public FieldType Type { get; set; }
        public string Id { get; set; }
        public MuiString Label { get; set; }
        /// <summary>
        /// These defaults apply when the JSON omits them: Visibility is FormStatus.Both, while
        /// Readonly and Mandatory are FormStatus.None.
        /// </summary>
        public FormStatus Visibility = FormStatus.Both;
        public FormStatus Readonly = FormStatus.None;
        public FormStatus Mandatory = FormStatus.None;
        public bool DoNotPersist = false;
        public dynamic AdditionalProps { get; set; }
        /// <summary>
        /// Dynamic like AdditionalProps, so a default can be a string, number, array or object,
        /// exactly as written in the JSON.
        /// </summary>
        public dynamic DefaultValue;
    }
}
