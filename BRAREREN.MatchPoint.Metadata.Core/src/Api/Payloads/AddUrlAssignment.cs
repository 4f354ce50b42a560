/*
 * Request carries the site URL; the result adds the assigned config key.
 */
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Metadata.Core.Api.Payloads
{
    public class AddUrlAssignment
    {
        public string Url { get; set; }

    }

    public class AddUrlAssignmentResult : AddUrlAssignment
    {
        public string ConfigKey { get; set; }
    }

}
