/*
 * Creates, looks up and runs provisioning jobs stored in the tenant-scoped database. A new job for
 * a workspace URL is allowed only when there is no job yet or the newest one is neither
 * Initialized nor Running. Running a job first loads it by id and marks it Running. It then calls
 * Provisioner and finally records Successful or Error with a finish time. The database is saved
 * after each status change.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public static class ProvisioningJobManager
{
    public static ProvisioningJob CreateProvisioningJobDbEntry(TenantScopedProvisioningDb db, string creator, string workspaceUrl, string templateWebUrl, string templateContainerName, string templateName, ProvisioningParameters parameters = null)
    {
        // All three template-location values must be non-empty. A missing creator or workspace URL
        // is not checked here.
        if (String.IsNullOrEmpty(templateName) || String.IsNullOrEmpty(templateContainerName) || String.IsNullOrEmpty(templateWebUrl))
        {
            throw new Exception("templateWebUrl, templateContainerName and templateName must be specified.");
        }
        // Only the newest job for this URL matters. An older Running job is ignored once a newer
        // job exists.
        var job = GetProvisioningJob(db, workspaceUrl);
        if (job == null || (job != null && job.Status != ProvisioningJobStatus.Initialized && job.Status != ProvisioningJobStatus.Running))
        {
            job = db.ProvisioningJobs.AddOrUpdate(new ProvisioningJob(creator, workspaceUrl, templateWebUrl, templateContainerName, templateName, parameters));
            return job;
        }
        // Null means a job for this URL is already Initialized or Running, so no duplicate is
        // created.
        return null;
    }


    public static void ProvisionFromDbJob(TenantScopedProvisioningDb db, int jobId, IClientContextFactory clientContextFactory, IProvisioningStrategyFactory factory)
    {
        var job = db.ProvisioningJobs.Query.FirstOrDefault(j => j.Id == jobId);
        if (job == null)
        {
            throw new KeyNotFoundException($"Provisioning job with key '{jobId}' does not exist");
        }

        ProvisionJob(db, job, clientContextFactory, factory);
    }


    public static ProvisioningJob GetProvisioningJob(TenantScopedProvisioningDb db, string workspaceUrl)
    {
        // Exact string match on TargetWebUrl, newest CreatedDate first.
        return db.ProvisioningJobs.Query.OrderByDescending(j => j.CreatedDate).FirstOrDefault(j => j.TargetWebUrl == workspaceUrl);
    }


    private static void ProvisionJob(TenantScopedProvisioningDb db, ProvisioningJob job, IClientContextFactory clientContextFactory, IProvisioningStrategyFactory factory)
    {
        try
        {
            // Saving Running before the work starts lets GetProvisioningJob report progress while
            // Provision runs.
            ProvisioningJobManager.MarkJobAsRunning(db, job);

            // do the provisioning
            Provisioner.Provision(job.Creator, job.TargetWebUrl, job.TemplateWebUrl, job.TemplateContainer, job.TemplateName, job.Parameters, clientContextFactory, factory);

            ProvisioningJobManager.MarkJobAsSuccessful(db, job);
        }
        catch (Exception ex)
        {
            // The Error status and message are saved before rethrowing, so both the caller and the
            // stored job see the failure.
            ProvisioningJobManager.MarkJobAsErroneous(db, job, ex.Message);
            throw;
        }
    }


    private static void MarkJobAsRunning(TenantScopedProvisioningDb db, ProvisioningJob job)
    {
        job.Status = ProvisioningJobStatus.Running;
        db.SaveChanges();
    }


    private static void MarkJobAsSuccessful(TenantScopedProvisioningDb db, ProvisioningJob job)
    {
        job.FinishedDate = DateTime.Now;
        // Clears any earlier text so a successful job carries no message.
        job.ProvisioningInformation = string.Empty;
        job.Status = ProvisioningJobStatus.Successful;
        db.SaveChanges();
    }

    private static void MarkJobAsErroneous(TenantScopedProvisioningDb db, ProvisioningJob job, string errorMessage)
    {
        job.FinishedDate = DateTime.Now;
        job.ProvisioningInformation = errorMessage;
        job.Status = ProvisioningJobStatus.Error;
        db.SaveChanges();
    }
}
