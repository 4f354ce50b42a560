/*
 * Maps a URL assignment to its container URL and config key; Config must be loaded, since
 * Config.Key is read directly.
 */
using BRAREREN.MatchPoint.Metadata.Core.Activation;

namespace BRAREREN.MatchPoint.Metadata.Core.Api.Payloads
{
    public class ApiSite
    {
        public string Url { get; set; }
        public string ConfigKey { get; set; }

        public static ApiSite FromUrlAssignment(UrlAssignment ass)
        {
            return new ApiSite
            {
                Url = ass.ContainerUrl,
                ConfigKey = ass.Config.Key,
            };
        }
    }
}
