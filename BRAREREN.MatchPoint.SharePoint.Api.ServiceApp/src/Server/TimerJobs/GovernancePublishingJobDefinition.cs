/*
 * Defines the governance publishing timer job, which gives BaseGovernanceJobDefinition its display
 * name, its fixed InternalName and its actions. CreateActions builds a PublishAction and then an
 * UnpublishAction, both on the same database context and client context factory factory.
 */
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    using BRAREREN.MatchPoint.Common.Context;
    using BRAREREN.MatchPoint.Common.Jobs;
    using BRAREREN.MatchPoint.Governance.Core.Database;
    using BRAREREN.MatchPoint.Governance.Core.Publishing.Job;
    using Microsoft.SharePoint.Administration;

    public class GovernancePublishingJobDefinition : BaseGovernanceJobDefinition
    {
        public override string DisplayName
        {
            get
            {
                return "MatchPoint Governance Publishing Job";
            }
        }

        public static readonly string InternalName = "GovernancePublishingJobDefinition";

        /// <summary>
        /// The parameterless constructor lets SharePoint rebuild the persisted job.
        /// </summary>
        public GovernancePublishingJobDefinition()
        {
        }

        public GovernancePublishingJobDefinition(SPWebApplication webApp) : base(webApp, InternalName)
        {
        }

        protected override IAction[] CreateActions(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory)
        {
            return new IAction[]
            {
                new PublishAction(db, clientContextFactoryFactory, Logger.Current),
                new UnpublishAction(db, clientContextFactoryFactory, Logger.Current)
            };
        }
    }
}
