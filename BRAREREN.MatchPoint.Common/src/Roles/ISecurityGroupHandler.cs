/*
 * Declares an asynchronous security-group lookup returning strings; objectId is optional and
 * defaults to null.
 */
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.Roles
{
    public interface ISecurityGroupHandler
    {
        Task<string[]> GetAllSecurityGroups(string objectId = null);
    }
}
