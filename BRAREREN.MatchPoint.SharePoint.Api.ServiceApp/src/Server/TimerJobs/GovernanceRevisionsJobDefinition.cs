/*
 * Governance revisions timer job that runs through the shared base job flow. It supplies two
 * actions: one that unpublishes revisions and one that handles the recycle bin.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Governance.Core;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Governance.Core.Revisions.Job;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Administration;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    public class GovernanceRevisionsJobDefinition : BaseGovernanceJobDefinition
    {
        /// <summary>
        /// GetJob and DeleteJob use this name as the key to find the job under a web application.
        /// Renaming it means jobs saved under the old name are no longer found.
        /// </summary>
        public static readonly string InternalName = "GovernanceRevisionsJobDefinition";

        public GovernanceRevisionsJobDefinition()
        {
        }

        public GovernanceRevisionsJobDefinition(SPWebApplication webApp) : base(webApp, GovernanceRevisionsJobDefinition.InternalName)
        {
        }

        public override string DisplayName
        {
            get { return "MatchPoint Governance Revisions Job"; }
        }

        protected override IAction[] CreateActions(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory)
        {
            // Both actions share the run's database context and client context factory, and each
            // one gets its own EnvSettings instance.
            return new IAction[]
            {
                new RevisionUnpublishAction(db, clientContextFactoryFactory, Common.Logger.Current, new EnvSettings()),
                new RecycleBinAction(db, clientContextFactoryFactory, Common.Logger.Current, new EnvSettings()),
            };
        }
    }
}
