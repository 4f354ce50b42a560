// SharePointExtensions and SharePointMetadataHolderFactory import these namespaces but use none of
// their members, so they are declared here without any.
namespace BRAREREN.MatchPoint.Common.SharePoint.Utils
{
}

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.Targeting
{
}
