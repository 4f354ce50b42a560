/*
 * API payload with one list item's revision schedule: item ID, last and next revision dates,
 * interval and published state.
 */
using System;
using BRAREREN.MatchPoint.Governance.Core.Revisions;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Payloads;

public class ApiRevisionsItem : IRevisionsItem
{
    public int ItemId { get; set; }
    
    public DateTime? LastRevisionDate { get; set; }
    
    public DateTime? NextRevisionDate { get; set; }
    
    public int? RevisionInterval { get; set; }
    
    public bool IsPublished { get; set; }
}
