/*
 * A page of results, plus whether more exist and the total count.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class PagingResult<T> : PagingInfo
    {
        public T[] Result;
    }

    public class PagingInfo
    {
        public bool HasMore;
        public int TotalResults;
    }
}
