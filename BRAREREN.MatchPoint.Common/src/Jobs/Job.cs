/*
 * Runs each action in turn, awaiting one before starting the next, and carries on past any action
 * that throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Common.Jobs
{
    public static class Job
    {
        public static async Task Run(
            ILogger logger,
            IEnumerable<IAction> actions)
        {
            foreach (IAction action in actions)
            {
                try
                {
                    await action.Execute();
                }
                catch (Exception ex)
                {
                    // The error is logged under the action's concrete type name and not rethrown,
                    // so Run completes normally even if every action fails.
                    logger.LogError(ex, "Failed to process action '"+ action.GetType().Name + "'");
                }
            }
        }
    }
}
