using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.PublishingJob
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>
	[Guid("bfed968d-7d10-4644-b4da-6b9f2c0c3d96")]
	public class GovernancePublishingJobEventReceiver : BaseGovernanceJobEventReceiver
	{
		#region Protected Methods (2)

		/// <summary>
		/// Installs the publishing job under its fixed internal name; the factory is only used when
		/// a job has to be created.
		/// </summary>
		protected override void EnsureJob(SPWebApplication webApp)
		{
			BaseGovernanceJobDefinition.EnsureJob<GovernancePublishingJobDefinition>(webApp, GovernancePublishingJobDefinition.InternalName,
				w => new GovernancePublishingJobDefinition(w)
			);
		}

		/// <summary>
		/// Looks the job up by the same internal name used in EnsureJob, so both must stay in step.
		/// </summary>
		protected override void DeleteJob(SPWebApplication webApp)
		{
			BaseGovernanceJobDefinition.DeleteJob<GovernancePublishingJobDefinition>(webApp, GovernancePublishingJobDefinition.InternalName);
		}
		#endregion Protected Methods
	}
}
