// Stands in for the PowerShell engine's cmdlet types (System.Management.Automation, written for this project): the
// PowerShell engine is the host that runs cmdlets, and the reference assembly of PowerShellStandard.Library does
// nothing at run time. Only what the cmdlets and the SharePoint stand-in use: the cmdlet base classes (the engine's
// call of ProcessRecord), SwitchParameter as a settable flag, the attributes, ErrorCategory and the verb.
using System;

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        /// <summary>Called by the engine once for each input record.</summary>
        protected virtual void ProcessRecord()
        {
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }

    /// <summary>A switch: present when set (-Name or -Name:$true).</summary>
    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool IsPresent { get; }

        public static implicit operator bool(SwitchParameter switchParameter) => switchParameter.IsPresent;

        public static implicit operator SwitchParameter(bool value) => new SwitchParameter(value);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }

        public string NounName { get; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public int Position { get; set; }

        public bool Mandatory { get; set; }

        public string HelpMessage { get; set; }
    }

    public enum ErrorCategory
    {
        NotSpecified,
        InvalidArgument,
        ObjectNotFound
    }

    public static class VerbsLifecycle
    {
        public const string Install = "Install";
    }
}
