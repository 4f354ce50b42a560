/*
 * A resource attached to one URL assignment, with its resource type, the id of the last processed
 * job if there is one, and its triggers.
 */
using System.Collections.Generic;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Metadata.Core.Activation
{
    public class Resource : BaseResource
    {
        public int UrlAssignmentId { get; set; }
        public UrlAssignment UrlAssignment { get; set; }

        public ResourceType ResourceType { get; set; }
        public int? LastProcessedJobId { get; set; }

        public List<ResourceTrigger> Triggers { get; set; }
    }
}
