/*
 * Captures the message and stack trace of an exception and of its inner chain.
 */
using System;

namespace BRAREREN.MatchPoint.Common.Exceptions
{
    public class DeveloperDetails
    {
        public string StackTrace { get; }
        public string Message { get; }
        public DeveloperDetails InnerDetails { get; }

        public DeveloperDetails(Exception ex, int depth = 0)
        {
            StackTrace = ex.StackTrace;
            Message = ex.Message;
            // Depth runs from 0 to 10, so at most 11 levels are captured and longer chains are cut
            // off.
            if (ex.InnerException != null && depth < 10)
            {
                InnerDetails = new DeveloperDetails(ex.InnerException, depth + 1);
            }
        }
    }
}
