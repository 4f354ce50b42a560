/*
 * Sends a SharePoint mail to each user among a set of identities through one ClientContext for the
 * given site. Each address is first made known to the site with EnsureUser and then mailed with
 * Utility.SendEmail. A failure for one recipient is logged and does not stop the others.
 */
using System.Collections.Generic;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.Extensions.Logging;
using System.Linq;
using System;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class SharePointMailService
    {
        private readonly ILogger logger;
        private readonly IClientContextFactory clientContextFactory;
        private readonly IGroupHandler groupHandler;

        public SharePointMailService(ILogger<SharePointMailService> logger, IClientContextFactory clientContextFactory, IGroupHandler groupHandler = null)
        {
            this.logger = logger;
            this.clientContextFactory = clientContextFactory;
            this.groupHandler = groupHandler;
        }
        public void SendMail(IEnumerable<IdentityDTO> recipients, string sharePointSiteUrl, string mailSubject, string mailBody)
        {
            using var ctx = this.clientContextFactory.Create(sharePointSiteUrl, false);
            // Only identities of type User are mailed; other types are skipped.
            foreach (var identity in recipients.Where(a => a.Type == IdentityType.User))
            {
                var identityEmailAddress = this.GetIdentityEmailAddress(identity);
                if (identityEmailAddress != null)
                {
                    try
                    {
                        // EnsureUser runs in its own ExecuteQuery before the send, so the address
                        // is registered on the site before a mail goes to it.
                        ctx.Web.EnsureUser(identityEmailAddress);
                        ctx.ExecuteQuery();

                        Utility.SendEmail(ctx, new EmailProperties
                        {
                            To = new[] { identityEmailAddress },
                            Body = mailBody,
                            Subject = mailSubject
                        });
                        ctx.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        // The logger may be null, and then errors pass without a trace.
                        this.logger?.LogError(ex, "Could not send Email to " + identityEmailAddress);
                    }
                }
            }
        }

        /// <summary>
        /// For anything but an AdGroup the key is used as the address. For a group the key must
        /// parse as a Guid, and the lookup blocks on the handler's task; with no group handler the
        /// result is null.
        /// </summary>
        private string GetIdentityEmailAddress(IdentityDTO identity)
        {
            return identity.Type != IdentityType.AdGroup ? identity.Key : this.groupHandler?.GetEmailAddress(System.Guid.Parse(identity.Key)).Result;
        }
    }
}
