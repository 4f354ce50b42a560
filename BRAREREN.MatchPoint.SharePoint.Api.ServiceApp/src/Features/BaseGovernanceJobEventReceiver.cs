/*
 * Runs a derived receiver's job setup when a web-application feature is activated, and its job
 * removal when the feature is deactivated. Start and end are traced, and any failure is logged
 * before it is passed on.
 */
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features
{
    /// <summary>
    /// Receiver of a web-application feature that installs a governance timer job on activation
    /// and removes it on deactivation. Failures are logged and rethrown.
    /// </summary>
    public abstract class BaseGovernanceJobEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Installs or updates the derived class's job for the web application the feature is
        /// activated on.
        /// </summary>
        protected abstract void EnsureJob(SPWebApplication webApp);

        /// <summary>
        /// Removes that job again; it is called while the feature is deactivating.
        /// </summary>
        protected abstract void DeleteJob(SPWebApplication webApp);

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                Logger.Trace(Logger.Category.Server, "Feature activating: {0}", properties.Definition.DisplayName);

                // The cast assumes web-application scope. A feature at another scope fails here
                // with an InvalidCastException, which the catch logs and rethrows.
                SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;
                EnsureJob(webApp);

                Logger.Trace(Logger.Category.Server, "Successfully activated feature: {0} ({1})", properties.Definition.DisplayName, webApp);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.Category.Server, "Exception while activating feature '{0}': {1}", properties.Definition.DisplayName, ex.Message);
                // A bare throw keeps the original stack trace and passes the failure on to
                // SharePoint's activation call.
                throw;
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                Logger.Trace(Logger.Category.Server, "Start deactivating feature: {0}", properties.Definition.DisplayName);

                // Same cast as on activation, so a feature at another scope fails here the same
                // way.
                DeleteJob((SPWebApplication)properties.Feature.Parent);

                Logger.Trace(Logger.Category.Server, "Successfully deactivated feature: {0}", properties.Definition.DisplayName);
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.Category.Server, "Exception while deactivating feature '{0}': {1}", properties.Definition.DisplayName, ex.Message);
                // Rethrown as on activation, so the failure reaches SharePoint's deactivation
                // call.
                throw;
            }
        }
    }
}
