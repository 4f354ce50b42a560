using System;

namespace BRAREREN.MatchPoint.Workspaces.Core.Models
{
    /// <summary>
    /// Every member is a single bit; no zero member exists, so default has no name.
    /// </summary>
    [Flags]
    public enum WorkspaceJobStatus
    {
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
