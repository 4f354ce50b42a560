using System;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    /// <summary>
    /// Every member other than None is a single bit.
    /// </summary>
    [Flags]
    public enum WorkspaceJobStatus
    {
        None = 0,
        Initialized = 1,
        Validating = 2,
        CreatingSiteCol = 4,
        InstallingApps = 8,
        ApplyingMetadata = 16,
        Done = 32,
        Error = 64,
        Validated = 128,
        SiteColExists = 256,
        AppsInstalled = 512,
        SkippedAppInstallation = 1024,
        MetadataApplied = 2048
    }
}
