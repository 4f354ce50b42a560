/*
 * Creates a job for a URL whose web already has a URL assignment, throwing when none exists.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using System;
using System.Data.Entity;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class JobAdder
    {
        private readonly ISharePointHelper spHelper;
        private readonly TenantScopedMetadataDb db;

        public JobAdder(ISharePointHelper spHelper, TenantScopedMetadataDb db)
        {
            this.spHelper = spHelper;
            this.db = db;
        }

        public Job AddJob(string url, JobMode jobMode, bool isDryRun = false)
        {
            string containerUrl = spHelper.GetWebUrl(url);

            var urlAssignment = db.UrlAssignments.Query
                .Include(a => a.Config)
                .FirstOrDefault(a => a.ContainerUrl == containerUrl);

            if (urlAssignment == null)
            {
                throw new Exception($"No container registered for URL '{url}'");
            }

            // TargetUrl keeps the normalized URL as passed in rather than the web URL, so a job
            // can aim at a single list or page inside the container. The value returned is the
            // result of AddOrUpdate.
            return db.Jobs.AddOrUpdate(new Job
            {
                TargetUrl = UrlUtil.Normalize(url),
                UrlAssignment = urlAssignment,
                JobMode = jobMode,
                IsDryRun = isDryRun
            });
        }
    }
}
