/*
 * An asynchronous unit of work started by a single Execute call.
 */
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.Jobs
{
    public interface IAction
    {
        Task Execute();
    }
}
