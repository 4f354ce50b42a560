/*
 * Holds the two change sets from GetDiff, database and SharePoint, both starting empty.
 */
namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public class RevisionsItemsDiff
    {
        public RevisionsItemDiff DbItem = new RevisionsItemDiff();
        public RevisionsItemDiff SpItem = new RevisionsItemDiff();
    }
}
