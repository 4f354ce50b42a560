// Stands in for SharePoint Server's object model (written for this project): setup paths, form digests, monitored
// scopes, the diagnostics log (written to the console) and long operations.
// GetVersionedGenericSetupPath maps a path under SharePoint's setup folder to this repository's resources: the root is
// the setting "SharePointSetupPath", else the folder BRAREREN.MatchPoint.SharePoint.Api.ServiceApp found by walking up from the
// application's base directory, else the base directory itself (the part's project copies Template/** there).
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        internal const string FormDigestField = "__REQUESTDIGEST";
        internal static readonly string FormDigest = Guid.NewGuid().ToString("N");
        private const string PartFolder = "BRAREREN.MatchPoint.SharePoint.Api.ServiceApp";

        public static int ContextCompatibilityLevel => 15;

        public static string GetVersionedGenericSetupPath(string relativePath, int compatibilityLevel)
        {
            return Path.Combine(SetupRoot(), relativePath.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }

        /// <summary>Refuses a form post that does not carry the digest the page rendered.</summary>
        public static void ValidateFormDigest()
        {
            if (HttpContext.Current?.Request.Form[FormDigestField] != FormDigest)
                throw new SecurityException("The security validation for this page is invalid. Go back, refresh the page and try again.");
        }

        private static string SetupRoot()
        {
            var configured = Settings.Get("SharePointSetupPath");
            if (configured != null)
                return configured;
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var part = Path.Combine(dir.FullName, PartFolder);
                if (Directory.Exists(part))
                    return part;
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    /// <summary>Times a block of code and writes its execution time to the log on Dispose.</summary>
    public sealed class SPMonitoredScope : IDisposable
    {
        private readonly string name;
        private readonly TraceSeverity severity;
        private readonly Stopwatch watch = Stopwatch.StartNew();

        public SPMonitoredScope(string name)
            : this(name, TraceSeverity.Verbose)
        {
        }

        public SPMonitoredScope(string name, TraceSeverity traceLevel)
        {
            this.name = name;
            severity = traceLevel;
        }

        public void Dispose()
        {
            Diagnostics.Write("Monitoring", severity, "Leaving Monitored Scope (" + name + "). Execution Time=" + watch.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>Marks a page request as a long operation; the page's own response reports the end.</summary>
    public sealed class SPLongOperation : IDisposable
    {
        private readonly Page page;

        public SPLongOperation(Page page)
        {
            this.page = page;
        }

        public void Begin()
        {
            page.Server.ScriptTimeout = Math.Max(page.Server.ScriptTimeout, 3600);
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The diagnostics log: entries of severity Medium or higher go to the console.</summary>
    internal static class Diagnostics
    {
        public static void Write(string category, TraceSeverity severity, string message)
        {
            if (severity <= TraceSeverity.Medium)
                Console.WriteLine("{0:u} SharePoint {1} {2}: {3}", DateTime.UtcNow, category, severity, message);
        }
    }
}
