using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.License.Core;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    /// <summary>
    /// Reports whether a site is reachable at the given URL by loading its web title.
    /// </summary>
    public class DoesSiteExistAction : BaseWorkspaceApiAction<bool> {

        #region Privates

        private readonly IClientContextFactory clientContextFactory;
        private readonly string siteUrl;
        #endregion

        public override LicenseFeature RequiredLicense => LicenseFeature.None;

        #region Public Methods

        public DoesSiteExistAction(ILogger logger, IClientContextFactory clientContextFactory, string siteUrl)
            : base(logger) {
            this.clientContextFactory = clientContextFactory;
            this.siteUrl = siteUrl;
        }

        #endregion
        protected override bool IsGlobalAdmin() {
            return false;
        }

        protected override bool HasPermissions() {
            return true;
        }

        protected override bool ExecuteInternal() {
            return Exists(this.clientContextFactory, siteUrl);
        }

        /// <summary>
        /// Static so that other actions, such as site creation, can check existence without
        /// building this action. It never throws; any failure yields false.
        /// </summary>
        public static bool Exists(IClientContextFactory clientContextFactory, string siteUrl) {
            try {
                using (var ctx = clientContextFactory.Create(siteUrl)) {
                    // Loading only Title is enough to make the query contact the site.
                    ctx.Load(ctx.Web, w => w.Title);
                    //we are using a retry, e.g. for cases when external storage providers blocks the access for the
                    //server to check that the target library exists in the site. Otherwise we could have an error, 
                    //deleting the site collection for this case
                    ctx.ExecuteQueryRetry();
                    return true;
                }
            } catch (Exception) {

            }
            // Any exception, whether not found, access denied or a network failure, is reported as
            // "does not exist".
            return false;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.Exception, ex);
        }
    }
}
