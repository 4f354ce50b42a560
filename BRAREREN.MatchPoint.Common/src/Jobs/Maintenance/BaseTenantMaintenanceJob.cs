using System;
using BRAREREN.MatchPoint.Common.Database;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    /// <summary>
    /// Represents a job that executes maintenance work for each tenant. See BaseTenantMaintenanceJob for mor info
    /// </summary>
    public abstract class BaseTenantMaintenanceJob<TMaintenanceJob> : ITenantScopedEntity, IJobRecord
        where TMaintenanceJob : BaseMaintenanceJob
    {
        /// <summary>
        /// The entity Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The teanant foreign key
        /// </summary>
        public int TenantId { get; set; }

        /// <summary>
        /// The foreign key tenant object
        /// </summary>
        public Tenant Tenant { get; set; }
        
        /// <summary>
        /// Time when the job started
        /// </summary>
        public DateTime? StartedDate { get; set; }

        /// <summary>
        /// Time when the job completed
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        /// <summary>
        /// The log 
        /// </summary>
        public string ResultJson { get; set; }

        /// <summary>
        /// Gets the log for the operation
        /// </summary>
        public TenantMaintenanceJobLog Log
        {
            get
            {
                // The log is deserialized again on every read and is null when ResultJson is null
                // or empty. Changes to the returned object are not saved back to ResultJson.
                return !string.IsNullOrEmpty(ResultJson) 
                    ? JsonConvert.DeserializeObject<TenantMaintenanceJobLog>(ResultJson) : null;
            }
        }

        /// <summary>
        /// Set from the number of updated resources in the log.
        /// </summary>
        public int ItemsProcessed { get; set; }

        /// <summary>
        /// Any value above zero marks the parent maintenance job as having errors.
        /// </summary>
        public int ItemsFailed { get; set; }

        /// <summary>
        /// The maintenance jobs foreign key
        /// </summary>
        public int MaintenanceJobId { get; set; }

        /// <summary>
        /// The maintenance job object
        /// </summary>
        public virtual TMaintenanceJob MaintenanceJob { get; set; }
    }
}
