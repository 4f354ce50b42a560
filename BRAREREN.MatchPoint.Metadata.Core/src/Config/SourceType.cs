/*
 * Kinds of source: a URL, a workspace, or a config.
 */
namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public enum SourceType
    {
        Url,
        Workspace,
        Config,
    }
}
