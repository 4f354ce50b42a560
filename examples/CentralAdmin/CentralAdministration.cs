// Stands in for SharePoint's Central Administration web application: its pages run on Mono's ASP.NET
// (System.Web.Hosting) in an application domain of their own, over a site folder prepared here: bin/ holds this
// program's assemblies, _admin/ the part's Template/ADMIN pages, _layouts/15/ the dialog master page, and web.config
// this program's configuration with the farm settings (FarmFile, so that the pages see the host's farm), and the
// setup path (SharePointSetupPath) this program's folder, which holds the part's Template folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace CentralAdmin
{
    /// <summary>
    /// MarshalByRefObject, so the instance created in the ASP.NET application domain is used from
    /// the host domain through a proxy. Start returns that proxy, and Process then runs inside the
    /// site's domain.
    /// </summary>
    public sealed class CentralAdministration : MarshalByRefObject
    {
        /// <summary>Prepares the site folder and starts ASP.NET on it.</summary>
        public static CentralAdministration Start(string siteFolder, IDictionary<string, string> settings)
        {
            // The host's folder supplies the assemblies, the Template/ADMIN pages and
            // dialog.master, and it also becomes the SharePointSetupPath setting.
            var baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            var bin = Directory.CreateDirectory(Path.Combine(siteFolder, "bin")).FullName;
            // ApplicationHost starts the new domain with the site folder as its base, so it loads
            // assemblies from bin/. Every .dll and .exe of the host folder is copied there,
            // overwriting earlier copies.
            foreach (var file in Directory.GetFiles(baseFolder).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
            // The folder layout is kept, so Template/ADMIN/App/EditForm.aspx becomes
            // _admin/App/EditForm.aspx.
            Copy(Path.Combine(baseFolder, "Template", "ADMIN"), Path.Combine(siteFolder, "_admin"));
            Directory.CreateDirectory(Path.Combine(siteFolder, "_layouts", "15"));
            File.Copy(Path.Combine(baseFolder, "dialog.master"), Path.Combine(siteFolder, "_layouts", "15", "dialog.master"), true);

            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var appSettings = config.Root.Element("appSettings");
            if (appSettings == null)
                config.Root.Add(appSettings = new XElement("appSettings"));
            // SharePointSetupPath is applied first, so a caller setting with the same key, applied
            // later, replaces it.
            foreach (var setting in new[] { new KeyValuePair<string, string>("SharePointSetupPath", baseFolder) }.Concat(settings))
            {
                // Any existing entry with this key is removed before the new one is added, so each
                // key appears once in web.config.
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == setting.Key).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)));
            }

            config.Save(Path.Combine(siteFolder, "web.config"));
            return (CentralAdministration)ApplicationHost.CreateApplicationHost(typeof(CentralAdministration), "/", Path.GetFullPath(siteFolder));
        }

        /// <summary>
        /// Returning null gives the remoting object an unlimited lease, so the host's proxy does
        /// not expire while it is idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Runs one request through ASP.NET (in the site's application domain) and returns its response.</summary>
        public Response Process(string verb, string pathAndQuery, string contentType, byte[] body)
        {
            // The split happens at the first '?' only, so a query containing '?' stays whole, and
            // a path without '?' gets an empty query.
            var parts = pathAndQuery.Split(new[] { '?' }, 2);
            var request = new Request(verb, parts[0], parts.Length > 1 ? parts[1] : string.Empty, contentType, body);
            HttpRuntime.ProcessRequest(request);
            // HttpRuntime.ProcessRequest may finish the request on another thread, so Process
            // waits for EndOfRequest, for at most five minutes, before reading Response.
            request.Ended.WaitOne(TimeSpan.FromMinutes(5));
            return request.Response;
        }

        private static void Copy(string from, string to)
        {
            // Substring removes the source folder and one separator to get the relative path, so
            // from must not end with a separator.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Serializable, so the response crosses back to the host's application domain by value.
        /// </summary>
        [Serializable]
        public sealed class Response
        {
            public int Status = 200;
            public string ContentType;
            public string Location;
            public byte[] Body;

            public string Text => Encoding.UTF8.GetString(Body);
        }

        /// <summary>A request with its verb, path, query and body, whose response is kept in memory.</summary>
        private sealed class Request : SimpleWorkerRequest
        {
            private readonly string verb;
            private readonly string path;
            private readonly string contentType;
            private readonly byte[] body;
            /// <summary>
            /// Collects every chunk ASP.NET writes; the content is copied into Response.Body only
            /// at EndOfRequest.
            /// </summary>
            private readonly MemoryStream output = new MemoryStream();

            /// <summary>
            /// The base class receives the page path relative to the application root and
            /// TextWriter.Null, because the overrides below capture the output instead of a writer.
            /// </summary>
            public Request(string verb, string path, string query, string contentType, byte[] body)
                : base(path.TrimStart('/'), query, TextWriter.Null)
            {
                this.verb = verb;
                this.path = path;
                this.contentType = contentType;
                // A null body becomes an empty array, so Content-Length reads 0 and the preloaded
                // body is never null.
                this.body = body ?? new byte[0];
            }

            public ManualResetEvent Ended { get; } = new ManualResetEvent(false);

            public Response Response { get; } = new Response();

            public override string GetHttpVerbName() => verb;

            public override string GetUriPath() => path;

            /// <summary>
            /// The same path serves as URI and file path with no extra path info, so /a/b.aspx maps
            /// straight to the file a/b.aspx under the application folder.
            /// </summary>
            public override string GetFilePath() => path;

            public override string GetPathInfo() => string.Empty;

            public override string GetFilePathTranslated() => Path.Combine(HttpRuntime.AppDomainAppPath, path.TrimStart('/'));

            /// <summary>
            /// Only Content-Type and Content-Length are supplied here; every other header falls
            /// back to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderContentType)
                    return contentType;
                if (index == HeaderContentLength)
                    return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody() => body;

            public override bool IsEntireEntityBodyIsPreloaded() => true;

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Response.Status = statusCode;
            }

            /// <summary>
            /// Only Content-Type and Location are kept; every other header, cookies included, is
            /// dropped.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType)
                    Response.ContentType = value;
                else if (index == HeaderLocation)
                    Response.Location = value;
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                // The header name is first mapped to its known index. A name with no known index
                // matches neither branch and is dropped.
                SendKnownResponseHeader(GetKnownResponseHeaderIndex(name), value);
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                output.Write(data, 0, length);
            }

            /// <summary>
            /// Body is set before Ended is signalled, so Process sees the complete body once its
            /// wait returns.
            /// </summary>
            public override void EndOfRequest()
            {
                Response.Body = output.ToArray();
                Ended.Set();
            }
        }
    }
}
