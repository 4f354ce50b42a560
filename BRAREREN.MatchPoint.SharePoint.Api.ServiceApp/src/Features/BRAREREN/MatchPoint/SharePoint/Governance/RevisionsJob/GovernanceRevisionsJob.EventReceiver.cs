using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.RevisionsJob
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>
	[Guid("7ecfa82b-e2e0-462b-9f24-4606735248a9")]
	public class GovernanceRevisionsJobEventReceiver : BaseGovernanceJobEventReceiver
	{
		#region Protected Methods (2)

		/// <summary>
		/// Installs the revisions job under its fixed internal name; the factory is only used when
		/// a job has to be created.
		/// </summary>
		protected override void EnsureJob(SPWebApplication webApp)
		{
			BaseGovernanceJobDefinition.EnsureJob<GovernanceRevisionsJobDefinition>(webApp, GovernanceRevisionsJobDefinition.InternalName,
				w => new GovernanceRevisionsJobDefinition(w)
			);
		}

		/// <summary>
		/// Looks the job up by the same internal name used in EnsureJob, so both must stay in step.
		/// </summary>
		protected override void DeleteJob(SPWebApplication webApp)
		{
			BaseGovernanceJobDefinition.DeleteJob<GovernanceRevisionsJobDefinition>(webApp, GovernanceRevisionsJobDefinition.InternalName);
		}
		#endregion Protected Methods
	}
}
