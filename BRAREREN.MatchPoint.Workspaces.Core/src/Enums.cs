/*
 * Plain enumerations for reserved field ids, URL generation, fetch mode, sorting, ordering keys
 * and form status.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public enum ReservedFieldIds
    {
        Title,
        Description,
        Owners,
        Members,
        Visitors,
        GroupOwners,
        GroupMembers,
        IsPrivate
    }

    public enum UrlGenerationMode
    {
        User,
        Webhooks,
        AutoIncrement
    }

    public enum FetchMode
    {
        Create,
        Manage,
        All,
        Approve
    }

    public enum SortDirection
    {
        Asc,
        /// <summary>
        /// Ascending has the same value as Asc and Descending the same as Desc, so each pair
        /// compares equal.
        /// </summary>
        Ascending = Asc,
        Desc,
        Descending = Desc,
    }

    public enum OrderByKey
    {
        TypeKey,
        Label,
        Category,
        Modified,

    }

    public enum FormStatus
    {
        Create,
        Edit,
        Both,
        None
    }
}
