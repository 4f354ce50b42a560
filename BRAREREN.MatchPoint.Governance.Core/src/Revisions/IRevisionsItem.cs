/*
 * Revision fields per item: optional dates and interval, plus a published flag.
 */
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public interface IRevisionsItem
    {
        DateTime? LastRevisionDate { get; set; }
        DateTime? NextRevisionDate { get; set; }
        int? RevisionInterval { get; set; }
        bool IsPublished { get; set; }
    }
}
