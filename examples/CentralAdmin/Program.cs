// Serves Central Administration's page of the service application (EditForm.aspx) on loopback, over the farm that
// the host example keeps in the file named by the setting FarmFile (App.config or the environment variable
// SP_FarmFile): /_admin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/EditForm.aspx creates a service application,
// ?ID=<id> edits one.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using Microsoft.SharePoint.Administration;

namespace CentralAdmin
{
    internal static class Program
    {
        private static void Main()
        {
            // Only keys present in App.config are read, and for each one an environment variable
            // with the prefix SP_ takes precedence, for example SP_Port over Port.
            var settings = ConfigurationManager.AppSettings.AllKeys.ToDictionary(k => k, k => Environment.GetEnvironmentVariable("SP_" + k) ?? ConfigurationManager.AppSettings[k]);
            // Both keys must be configured. Relative paths are resolved against the program
            // folder, and the SP_ variables are set to the absolute result, so code that reads
            // them sees the same files.
            foreach (var key in new[] { "FarmFile", "DatabaseFile" })
            {
                settings[key] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings[key]));
                Environment.SetEnvironmentVariable("SP_" + key, settings[key]);
            }
            // The site folder is named after the port under the temp folder, for example
            // CentralAdmin-8080, so instances on different ports keep separate folders.
            var admin = CentralAdministration.Start(Path.Combine(Path.GetTempPath(), "CentralAdmin-" + settings["Port"]), settings);

            var root = "http://127.0.0.1:" + settings["Port"];
            // Links are printed only when the local farm has the service: first the create link,
            // then the edit link of each of its applications.
            var service = SPFarm.Local.Services.GetValue<ApiService>();
            if (service != null)
            {
                Console.WriteLine("Create: " + root + service.GetCreateApplicationLink(typeof(ApiServiceApplication)).Url);
                foreach (var application in service.Applications.OfType<ApiServiceApplication>())
                    Console.WriteLine("Edit '" + application.Name + "': " + root + application.PropertiesLink.Url);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(root + "/");
            listener.Start();
            Console.WriteLine("Central Administration listens at " + root + "/");
            // Requests are served one at a time. Each body is read fully, passed into the ASP.NET
            // domain, and the reply is copied back before the next GetContext.
            while (true)
            {
                var context = listener.GetContext();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var response = admin.Process(context.Request.HttpMethod, context.Request.Url.PathAndQuery, context.Request.ContentType, body.ToArray());
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                if (response.Location != null)
                    context.Response.RedirectLocation = response.Location;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                context.Response.Close();
            }
        }
    }
}
