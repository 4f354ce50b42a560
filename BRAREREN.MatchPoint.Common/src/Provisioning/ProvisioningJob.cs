/*
 * Represents a tenant-scoped provisioning request that records its creator, target and template
 * locations, status and timestamps, with its parameters kept as a JSON string. The constructor
 * serializes the parameters into ParametersValue, and Parameters deserializes a new object from
 * that string on every read, so edits to the returned object are not kept.
 */
using BRAREREN.MatchPoint.Common.Database;
using Newtonsoft.Json;
using System;

namespace BRAREREN.MatchPoint.Common.Provisioning
{
    public class ProvisioningJob : ITenantScopedEntity
    {
        public int Id { get; set; }
        public ProvisioningJobStatus Status { get; set; }
        public string Creator { get; set; }
        /// <summary>
        /// Defaults to local machine time when the instance is created, with either constructor.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime? FinishedDate { get; set; }
        public string ProvisioningInformation { get; set; }
        public string TargetWebUrl { get; set; }
        public string TemplateWebUrl { get; set; }
        public string TemplateContainer { get; set; }
        public string TemplateName { get; set; }
        /// <summary>
        /// Keeps the raw string out of JSON output, where Parameters appears as an object instead.
        /// </summary>
        [JsonIgnore]
        public string ParametersValue { get; set; }
        public ProvisioningParameters Parameters
        {
            get
            {
                if (ParametersValue != null)
                {
                    return JsonConvert.DeserializeObject<ProvisioningParameters>(ParametersValue);
                }

                // Returned when no parameter string has been set.
                return null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProvisioningJob"/> class.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public ProvisioningJob(string creator, string targetWebUrl, string templateWebUrl, string templateContainerName, string templateName, ProvisioningParameters parameters)
        {
            this.Creator = creator;
            this.TargetWebUrl = targetWebUrl;
            this.TemplateWebUrl = templateWebUrl;
            this.TemplateContainer = templateContainerName;
            this.TemplateName = templateName;
            // A null parameters argument becomes the string "null", which Parameters later reads
            // back as null.
            this.ParametersValue = JsonConvert.SerializeObject(parameters);
        }

        public ProvisioningJob()
        { 
            
        }
        
        /// <summary>
        /// The tenant link is left out of JSON output.
        /// </summary>
        [JsonIgnore]
        public int TenantId { get; set; }
        [JsonIgnore]
        public virtual Tenant Tenant { get; set; }
    }
}
