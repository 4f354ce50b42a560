/*
 * Base for governance timer jobs that run a set of actions against the governance database of the
 * Api service application. Each run finds the first ApiServiceApplication in the farm and opens a
 * GovernanceDbContext on its connection string. It then asks the subclass for its actions through
 * CreateActions and waits for Job.Run to finish before the context is disposed. The static helpers
 * create, find and delete a job by internal name under a web application.
 */
using BRAREREN.MatchPoint.Common.Context;
using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Governance.Core.Database;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs
{
    public abstract class BaseGovernanceJobDefinition : SPJobDefinition
    {
        /// <summary>
        /// Returning true lets the persisted job be updated by accounts other than farm
        /// administrators.
        /// </summary>
        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }

        /// <summary>
        /// With SPJobLockType.Job only one server runs each occurrence. The default schedule is per
        /// minute.
        /// </summary>
        protected BaseGovernanceJobDefinition(SPWebApplication webApp, string internalName) : base(internalName, webApp, null, SPJobLockType.Job)
        {
            Schedule = new SPMinuteSchedule();
        }

        // Required for createing from factory method
        protected BaseGovernanceJobDefinition() { }

        /// <summary>
        /// Subclasses return the actions for one run. The context they receive is disposed as soon
        /// as Execute's run completes, so actions must not keep it.
        /// </summary>
        protected abstract IAction[] CreateActions(GovernanceDbContext db, IClientContextFactoryFactory clientContextFactoryFactory);

        public override void Execute(Guid contentDbId)
        {
            var service = this.LoadServiceApplication();
            var factory = new OnPremClientContextFactoryFactory(service.AuthenticationConfig);
            using (var db = new GovernanceDbContext(service.Database.DatabaseConnectionString))
            {
                // Wait blocks the timer thread until every action has finished, which keeps the
                // database context alive for the whole run.
                Job.Run(Common.Logger.Current, CreateActions(db, factory)).Wait();
            }
        }

        private ApiServiceApplication LoadServiceApplication()
        {
            var service = SPFarm.Local.Services.GetValue<ApiService>();
            if (service == null)
            {
                return null;
            }

            try
            {
                return service.Applications.OfType<ApiServiceApplication>().FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Config service application 'ApiServiceApplication' not found.");
            }
        }

        internal static T EnsureJob<T>(SPWebApplication webApp, string internalName, Func<SPWebApplication, T> factory) where T : SPJobDefinition, new()
        {
            T job = BaseGovernanceJobDefinition.GetJob<T>(webApp, internalName);
            if (job == null)
            {
                // A missing job is built by the supplied factory and saved on an every-minute
                // schedule that starts at second zero. An existing job keeps whatever schedule it
                // already has.
                job = factory.Invoke(webApp);
                job.Schedule = new SPMinuteSchedule() { BeginSecond = 0, Interval = 1 };
                job.Update(false);
            }

            return job;
        }

        internal static T GetJob<T>(SPWebApplication webApp, string internalName) where T : SPJobDefinition, new()
        {
            return webApp.GetChild<T>(internalName);
        }

        internal static void DeleteJob<T>(SPWebApplication webApp, string internalName) where T : SPJobDefinition, new()
        {
            T job = webApp.GetChild<T>(internalName);
            job?.Delete();
        }
    }
}
