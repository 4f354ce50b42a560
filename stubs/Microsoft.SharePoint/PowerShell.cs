// Stands in for SharePoint Server's PowerShell base classes (written for this project). There is no PowerShell engine
// here, so SPCmdlet keeps what a cmdlet writes: a host or test sets the cmdlet's parameters, calls Execute() (one
// record through InternalProcessRecord) and reads Output and Errors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.PowerShell
{
    public abstract class SPCmdlet : PSCmdlet
    {
        public List<object> Output { get; } = new List<object>();

        public List<SPCmdletError> Errors { get; } = new List<SPCmdletError>();

        public void Execute()
        {
            InternalProcessRecord();
        }

        protected override void ProcessRecord()
        {
            InternalProcessRecord();
        }

        protected virtual void InternalProcessRecord()
        {
        }

        protected void WriteObject(object sendToPipeline)
        {
            Output.Add(sendToPipeline);
        }

        protected void WriteError(Exception exception, ErrorCategory category, object target)
        {
            Errors.Add(new SPCmdletError(exception, category, target));
        }
    }

    public sealed class SPCmdletError
    {
        internal SPCmdletError(Exception exception, ErrorCategory category, object target)
        {
            Exception = exception;
            Category = category;
            Target = target;
        }

        public Exception Exception { get; }

        public ErrorCategory Category { get; }

        public object Target { get; }
    }

    public sealed class SPServerPipeBind
    {
        private readonly string name;

        public SPServerPipeBind(string name)
        {
            this.name = name;
        }

        public SPServer Read()
        {
            return SPFarm.Local.Servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class SPWebApplicationPipeBind
    {
        private readonly string url;

        public SPWebApplicationPipeBind(string url)
        {
            this.url = url;
        }

        public SPWebApplication Read()
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? SPWebApplication.Lookup(uri) : null;
        }
    }
}
