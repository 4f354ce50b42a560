namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    /// <summary>
    /// Interface to generate webhook call back url
    /// </summary>
    public interface IWebHookCallbackUrlProvider
    {
        /// <summary>
        /// Call back Url
        /// </summary>
        string GetWebHookCallbackUrl(string webUrl);
    }
}
