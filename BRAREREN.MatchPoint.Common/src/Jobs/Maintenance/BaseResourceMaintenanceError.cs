using System;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    /// <summary>
    /// Used to represent the maintenance error of a resource for each tenant
    /// </summary>
    public abstract class BaseResourceMaintenanceError<TResource> : ITenantScopedEntity where TResource : BaseResource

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
        /// The resource object
        /// </summary>
        public TResource Resource { get; set; }

        /// <summary>
        /// The resource foreign key
        /// </summary>
        public int ResourceId { get; set; }

        /// <summary>
        /// Indicates the resource was archived
        /// </summary>
        public bool IsArchived { get; set; }

        /// <summary>
        /// The error message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The stack trace
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// The error date
        /// </summary>
        public DateTime Date { get; set; }
    }
}
