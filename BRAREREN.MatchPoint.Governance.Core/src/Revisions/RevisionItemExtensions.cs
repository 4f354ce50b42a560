/*
 * Two checks that GetDiff uses on IRevisionsItem values. IsEqualTo compares all four revision
 * fields, including IsPublished, and a match lets GetDiff return an empty diff. IsEmpty ignores
 * IsPublished and marks a record that has never been filled, which GetDiff handles as a first
 * sync.
 */
namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public static class RevisionItemExtensions
    {
        public static bool IsEqualTo(this IRevisionsItem item, IRevisionsItem other)
        {
            if (item.RevisionInterval == other.RevisionInterval
                && item.LastRevisionDate == other.LastRevisionDate
                && item.NextRevisionDate == other.NextRevisionDate
                && item.IsPublished == other.IsPublished)
            { 
                return true;
            }

            return false;
        }

        public static bool IsEmpty(this IRevisionsItem item)
        {
            if (item.RevisionInterval == null && item.LastRevisionDate == null && item.NextRevisionDate == null)
            {
                return true;
            }

            return false;
        }
    }
}
