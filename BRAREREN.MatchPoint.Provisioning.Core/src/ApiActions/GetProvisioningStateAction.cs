/*
 * Web API action that returns the provisioning job for one workspace URL. ExecuteInternal reads
 * the lazily created tenant database and asks ProvisioningJobManager for the newest job whose
 * target is workspaceUrl. The permission overrides fix the answers given to the base action.
 */
using BRAREREN.License.Core;
using Microsoft.Extensions.Logging;
using System;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Provisioning.Core.ApiActions;

public class GetProvisioningStateAction : BaseApiAction<ProvisioningJob>
{
    readonly Lazy<TenantScopedProvisioningDb> db;
    readonly string workspaceUrl;

    public override LicenseFeature RequiredLicense => LicenseFeature.Provisioning;

    public GetProvisioningStateAction(ILogger logger, Lazy<TenantScopedProvisioningDb> db, string workspaceUrl) : base(logger)
    {
        this.db = db;
        this.workspaceUrl = workspaceUrl;
    }


    protected override bool IsGlobalAdmin()
    {
        return false;
    }


    protected override bool HasPermissions()
    {
        return true;
    }


    protected override ProvisioningJob ExecuteInternal()
    {
        // Reading db.Value here first creates the database wrapper. The result is null when no job
        // targets this workspace URL.
        return ProvisioningJobManager.GetProvisioningJob(db.Value, workspaceUrl);
    }
}
