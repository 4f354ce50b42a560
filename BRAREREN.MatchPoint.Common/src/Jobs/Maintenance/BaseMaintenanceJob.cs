using System;

namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    /// <summary>
    /// Represents a job that executes maintenance work for each tenant. See BaseTenantMaintenanceJob for mor info
    /// </summary>
    public abstract class BaseMaintenanceJob
    {
        /// <summary>
        /// The entity Id
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// Time when the job started
        /// </summary>
        public DateTime? StartedDate { get; set; }

        /// <summary>
        /// Time when the job completed
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        /// <summary>
        /// Indicates if the job contains/had errors
        /// </summary>
        public bool HasErrors { get; set; }
    }
}
