// Stand-in for SharePoint's client library (CSOM), written for this project: e-mail (Utilities),
// tenant site creation (TenantAdministration) and the WCF service-host bases (Services).
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Microsoft.SharePoint.Client;

namespace Microsoft.SharePoint.Client.Utilities
{
    public class EmailProperties
    {
        public IEnumerable<string> To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public static class Utility
    {
        /// <summary>Puts the mail into InMemorySharePoint.Outbox at ExecuteQuery; every recipient must be a user of the context's site.</summary>
        public static void SendEmail(ClientRuntimeContext context, EmailProperties properties)
        {
            var to = (properties.To ?? new string[0]).ToList();
            var mail = new EmailProperties { To = to, Subject = properties.Subject, Body = properties.Body };
            context.Enqueue(() =>
            {
                var site = InMemorySharePoint.FindWeb(context.Url, true)?.SiteData ?? throw new ServerException("404 NOT FOUND: no web at " + context.Url);
                if (to.Count == 0 || to.Any(r => !site.Users.Any(u => string.Equals(u.Email, r, StringComparison.OrdinalIgnoreCase) || InMemorySharePoint.Norm(u.LoginName) == InMemorySharePoint.Norm(r))))
                {
                    throw new ServerException("The e-mail message cannot be sent. Make sure the e-mail has a valid recipient.");
                }

                // No message is delivered. SharePoint hands the mail to its outgoing mail service,
                // while this stub only appends the copied mail to Outbox.
                InMemorySharePoint.Outbox.Add(mail);
            });
        }
    }
}

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class SiteCreationProperties
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string Template { get; set; }
        public uint Lcid { get; set; }
    }

    public class SpoOperation : ClientObject
    {
        internal SpoOperation() { }

        public bool IsComplete { get; internal set; }
        public bool HasTimedout { get; internal set; }
    }

    public class Tenant : ClientObject
    {
        public Tenant(ClientRuntimeContext context) { ctx = context; data = this; }

        /// <summary>Creates the site collection at ExecuteQuery; an existing URL fails.</summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            var p = siteCreationProperties;
            var op = new SpoOperation { ctx = ctx };
            op.data = op;
            ctx.Enqueue(() =>
            {
                if (InMemorySharePoint.FindWeb(p.Url, true) != null)
                {
                    throw new ServerException("A site already exists at url " + p.Url + ".");
                }

                InMemorySharePoint.AddSite(p.Url, p.Title, p.Owner, p.Lcid == 0 ? 1033 : p.Lcid, p.Template);
                // The operation is complete as soon as ExecuteQuery runs, unlike SharePoint
                // Online, which creates the site asynchronously, so callers there reload the
                // operation and poll IsComplete.
                op.IsComplete = true;
            });
            return op;
        }
    }
}

namespace Microsoft.SharePoint.Client.Services
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceFactoryUsingAuthSchemeInEndpointAddressAttribute : Attribute { }

    /// <summary>A web service host factory that creates MultipleBaseAddressWebServiceHost.</summary>
    public class MultipleBaseAddressWebServiceHostFactory : WebServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses) => new MultipleBaseAddressWebServiceHost(serviceType, baseAddresses);
    }

    public class MultipleBaseAddressWebServiceHost : WebServiceHost
    {
        public MultipleBaseAddressWebServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses) { }
    }
}
