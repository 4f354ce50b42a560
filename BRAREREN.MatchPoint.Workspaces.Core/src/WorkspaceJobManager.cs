/*
 * Creates and updates workspace provisioning job rows through a tenant-scoped database wrapper.
 * Create starts a job as Initialized, UpdateUrl and UpdateStatus change a job by id, and GetJob
 * finds the newest job for a URL. UpdateStatus treats Status as flags and derives Done from them.
 */
using System;
using System.Data.Entity;
using System.Linq;
using BRAREREN.MatchPoint.Workspaces.Core.Models;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    internal class WorkspaceJobManager
    {
        /// <summary>
        /// WorkspaceTypeConfig is null when no config has this type key; changes are saved before
        /// the job is returned.
        /// </summary>
        internal static WorkspaceJob Create(TenantScopedWorkspacesDb dbContext, string workspaceUrl, string workspaceTypeKey, string userName)
        {
            var job = dbContext.WorkspaceJobs.AddOrUpdate(new WorkspaceJob
            {
                WorkspaceUrl = workspaceUrl,
                Creator = userName,
                Status = WorkspaceJobStatus.Initialized,
                WorkspaceTypeConfig = dbContext.WorkspaceTypeConfigs.Query.FirstOrDefault(c => c.TypeKey == workspaceTypeKey)
            });
            dbContext.SaveChanges();
            return job;
        }

        internal static void UpdateUrl(TenantScopedWorkspacesDb dbContext, int workspaceJobId, string workspaceUrl)
        {
            var job = dbContext.WorkspaceJobs.Query.First(j => j.Id == workspaceJobId);
            job.WorkspaceUrl = workspaceUrl;
            dbContext.SaveChanges();
        }

        internal static void UpdateStatus(TenantScopedWorkspacesDb dbContext, int workspaceJobId,
            WorkspaceJobStatus addStatus, WorkspaceJobStatus removeStatus, string workspaceInformation = null)
        {
            // Flags are read before any change, so the timestamp and the information guard below
            // see the prior state.
            var job = dbContext.WorkspaceJobs.Query.AsNoTracking().First(j => j.Id == workspaceJobId);
            bool wasDone = job.Status.HasFlag(WorkspaceJobStatus.Done);
            bool wasFailed = job.Status.HasFlag(WorkspaceJobStatus.Error);
            job.Status |= addStatus;
            job.Status &= ~removeStatus;
            // Example: AppsInstalled is already set, MetadataApplied is added and there is no
            // Error, so Done is set and FinishedDate is stamped once.
            if ((job.Status.HasFlag(WorkspaceJobStatus.AppsInstalled) || job.Status.HasFlag(WorkspaceJobStatus.SkippedAppInstallation))
                && job.Status.HasFlag(WorkspaceJobStatus.MetadataApplied)
                && !job.Status.HasFlag(WorkspaceJobStatus.Error))
            {
                job.Status |= WorkspaceJobStatus.Done;
            }
            if (job.Status.HasFlag(WorkspaceJobStatus.Done) && !wasDone)
            {
                job.FinishedDate = DateTime.UtcNow;
            }
            // Once the job carried Error before this call, new information text no longer replaces
            // the stored text.
            if (workspaceInformation != null && !wasFailed) job.WorkspaceInformation = workspaceInformation;
            // Only hands the job to AddOrUpdate; no SaveChanges call is made here.
            dbContext.WorkspaceJobs.AddOrUpdate(job);
        }

        internal static WorkspaceJob GetJob(TenantScopedWorkspacesDb dbContext, string workspaceUrl)
        {
            // Returns null when no job has this URL; otherwise returns the most recently created
            // one.
            return dbContext.WorkspaceJobs.Query.OrderByDescending(j => j.CreatedDate).FirstOrDefault(j => j.WorkspaceUrl == workspaceUrl);
        }

    }
}
