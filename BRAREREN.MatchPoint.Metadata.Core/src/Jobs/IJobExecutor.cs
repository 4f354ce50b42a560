/*
 * Runs a job that already exists, identified by its id.
 */
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public interface IJobExecutor
    {
        Task Run(int jobId);
    }
}
