// Stand-in for PnP Sites Core (OfficeDevPnP.Core), written for this project: the extension methods
// on the client objects that the project calls, over the in-memory CSOM stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client.Taxonomy;
using OfficeDevPnP.Core.Framework.Provisioning.Model;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;

namespace Microsoft.SharePoint.Client
{
    public static class ClientContextExtensions
    {
        /// <summary>
        /// PnP's ExecuteQueryRetry retries throttled requests with a growing delay. This stub sends
        /// the query once, so a throttling error reaches the caller at once.
        /// </summary>
        public static void ExecuteQueryRetry(this ClientRuntimeContext clientContext) => clientContext.ExecuteQuery();

        /// <summary>A context on the root web of the site collection, with the same credentials and request handlers.</summary>
        public static ClientContext GetSiteCollectionContext(this ClientRuntimeContext clientContext)
        {
            string url;
            lock (InMemorySharePoint.Sync)
            {
                url = (InMemorySharePoint.FindWeb(clientContext.Url, false) ?? throw new ServerException("404 NOT FOUND: no web at " + clientContext.Url)).SiteData.Url;
            }

            var ctx = new ClientContext(url) { Credentials = clientContext.Credentials };
            ctx.CopyHandlers(clientContext);
            return ctx;
        }

        /// <summary>The bearer token that the context's request handlers put on its requests, or an empty string.</summary>
        public static string GetAccessToken(this ClientRuntimeContext clientContext)
        {
            var auth = clientContext.RaiseExecutingWebRequest().RequestHeaders["Authorization"];
            return auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : string.Empty;
        }

        /// <summary>Posts to the web's _api/contextinfo (served by the stand-in's REST listener) and returns the form digest.</summary>
        public static async Task<string> GetRequestDigest(this ClientContext context)
        {
            using (var handler = new System.Net.Http.HttpClientHandler { Credentials = context.Credentials })
            using (var client = new System.Net.Http.HttpClient(handler))
            {
                var response = await client.PostAsync(context.Url.TrimEnd('/') + "/_api/contextinfo", new System.Net.Http.StringContent(""));
                response.EnsureSuccessStatusCode();
                var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
                return (string)json["d"]["GetContextWebInformation"]["FormDigestValue"];
            }
        }
    }

    public static class ClientObjectExtensions
    {
        /// <summary>
        /// PnP loads only the selected property, and only when it is not yet available. This stub
        /// loads the whole object and runs a query on every call.
        /// </summary>
        public static TResult EnsureProperty<T, TResult>(this T clientObject, Expression<Func<T, TResult>> propertySelector) where T : ClientObject
        {
            clientObject.Context.Load(clientObject);
            clientObject.Context.ExecuteQuery();
            return propertySelector.Compile()(clientObject);
        }

        /// <summary>
        /// PnP runs no query when all the selected properties are already loaded. This stub always
        /// runs one.
        /// </summary>
        public static void EnsureProperties<T>(this T clientObject, params Expression<Func<T, object>>[] propertySelector) where T : ClientObject
        {
            clientObject.Context.Load(clientObject, propertySelector);
            clientObject.Context.ExecuteQuery();
        }
    }

    public static class ListExtensions
    {
        /// <summary>Loads the list at once; null when the web has no list with that ID.</summary>
        public static List GetListById(this Web web, Guid listId) => Existing(web, web.Lists.GetById(listId));

        /// <summary>Loads the list at once by its web-relative URL; null when there is none.</summary>
        public static List GetListByUrl(this Web web, string webRelativeUrl)
        {
            web.EnsureProperty(w => w.ServerRelativeUrl);
            return Existing(web, web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + webRelativeUrl.TrimStart('/')));
        }

        public static bool ListExists(this Web web, Guid id) => GetListById(web, id) != null;

        public static bool ListExists(this Web web, string listTitle) => Existing(web, web.Lists.GetByTitle(listTitle)) != null;

        public static void RemoveContentTypeByName(this List list, string contentTypeName)
        {
            list.Context.ExecuteQuery();
            list.L.ContentTypes.RemoveAll(c => c.Name == contentTypeName);
        }

        private static List Existing(Web web, List list)
        {
            web.Context.Load(list);
            try
            {
                web.Context.ExecuteQuery();
                return list;
            }
            catch (ServerException)
            {
                return null;
            }
        }
    }

    public static class WebExtensions
    {
        public static ClientObjectList<AppInstance> GetAppInstances(this Web web)
        {
            web.EnsureProperty(w => w.Id);
            return ClientObjectCollection<AppInstance>.Create<ClientObjectList<AppInstance>>(web.Context, () => web.W.Apps.Select(a => web.Context.Wrap<AppInstance>(a)).ToList());
        }

        public static void ApplyProvisioningTemplate(this Web web, ProvisioningTemplate template, ProvisioningTemplateApplyingInformation applyingInformation = null) =>
            TemplateEngine.Apply(web, template, applyingInformation);
    }

    public static class TaxonomyExtensions
    {
        /// <summary>Stores the term (label from the term store when none is given) in the taxonomy field; Guid.Empty clears it.</summary>
        public static void SetTaxonomyFieldValue(this ListItem item, Guid fieldId, string label, Guid termGuid)
        {
            var value = termGuid == Guid.Empty ? null : Value(termGuid, label);
            item[Field(item, fieldId)] = value;
            item.Update();
            item.Context.ExecuteQuery();
        }

        public static void SetTaxonomyFieldValues(this ListItem item, Guid fieldId, IEnumerable<KeyValuePair<Guid, string>> termValues)
        {
            item[Field(item, fieldId)] = new TaxonomyFieldValueCollection(termValues.Select(t => Value(t.Key, t.Value)).ToList());
            item.Update();
            item.Context.ExecuteQuery();
        }

        private static string Field(ListItem item, Guid fieldId) =>
            item.ParentList.L.Fields.FirstOrDefault(f => f.Id == fieldId && f.IsTaxonomy)?.InternalName ?? throw new ArgumentException("No taxonomy field with ID " + fieldId);

        private static TaxonomyFieldValue Value(Guid termGuid, string label) => new TaxonomyFieldValue
        {
            TermGuid = termGuid.ToString(),
            Label = label ?? (InMemorySharePoint.TermStore.AllTerms.FirstOrDefault(t => t.Id == termGuid) ?? throw new ServerException("The term " + termGuid + " does not exist.")).Name,
        };
    }
}

namespace System
{
    public static class SafeConvertExtensions
    {
        public static T ToEnum<T>(this int value) where T : struct => (T)Enum.ToObject(typeof(T), value);
    }
}
