/*
 * Constructs one TaxonomyItem against a fixed site URL; FieldHelper's static constructor calls it
 * before any other FieldHelper member runs.
 */
using Microsoft.SharePoint.Client.Taxonomy;

namespace BRAREREN.MatchPoint.Common
{
    public static class SPFix
    {
        // See https://github.com/SharePoint/PnP-Sites-Core/issues/1885#issuecomment-679494930
        public static void Taxonomy()
        {
            new TaxonomyItem(new Microsoft.SharePoint.Client.ClientContext("https://dummy.sharepoint.com"), null);
        }
    }
}
