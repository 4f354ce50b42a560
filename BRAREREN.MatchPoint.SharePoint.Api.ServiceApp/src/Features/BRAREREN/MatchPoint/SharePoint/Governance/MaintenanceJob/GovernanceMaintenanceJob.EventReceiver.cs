/*
 * Ties the governance maintenance timer job to a feature activated on a web application:
 * activation hands the feature's parent web application to
 * GovernanceMaintenanceJobDefinition.EnsureJob, and deactivation hands it to DeleteJob. Each
 * handler writes a trace entry before and after its call; on any exception it logs only the
 * message and rethrows.
 */
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features.BRAREREN.MatchPoint.SharePoint.Governance.MaintenanceJob
{
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
	/// </summary>
	/// <remarks>
	/// The GUID attached to this class may be used during packaging and should not be modified.
	/// </remarks>
	[SuppressMessage("Microsoft.Maintainability", "CA1506", Justification = "Not too much...")]
	[Guid("5b4594ac-96d0-4ed3-94e4-315657f9a7ff")]
	public class GovernanceMaintenanceJobEventReceiver : SPFeatureReceiver
	{
		public override void FeatureActivated(SPFeatureReceiverProperties properties)
		{
			try
			{
				Logger.Trace(Logger.Category.Server, "Feature activating: {0}", properties.Definition.DisplayName);

				// The cast assumes the feature is scoped to a web application; any other parent
				// throws InvalidCastException, which the catch block below logs and rethrows.
				SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;

				GovernanceMaintenanceJobDefinition.EnsureJob(webApp);

				Logger.Trace(Logger.Category.Server, "Successfully activated feature: {0} ({1})", properties.Definition.DisplayName, webApp);
			}
			catch (Exception ex)
			{
				Logger.Error(Logger.Category.Server, "Exception while activating feature '{0}': {1}", properties.Definition.DisplayName, ex.Message);

				// A bare throw keeps the original stack trace and lets SharePoint see the
				// activation fail, since only ex.Message was logged above.
				throw;
			}
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
			try
			{
				Logger.Trace(Logger.Category.Server, "Start deactivating feature: {0}", properties.Definition.DisplayName);


				// Uses the same cast as activation, so a parent that is not an SPWebApplication
				// fails here too and reaches the catch block.
				GovernanceMaintenanceJobDefinition.DeleteJob((SPWebApplication)properties.Feature.Parent);

				Logger.Trace(Logger.Category.Server, "Successfully deactivated feature: {0}", properties.Definition.DisplayName);
			}
			catch (Exception ex)
			{
				Logger.Error(Logger.Category.Server, "Exception while deactivating feature '{0}': {1}",
					properties.Definition.DisplayName, ex.Message);

				// Rethrowing stops the deactivation from appearing to succeed after DeleteJob or
				// the cast failed.
				throw;
			}
		}

	}
}
