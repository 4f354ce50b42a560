namespace BRAREREN.MatchPoint.Workspaces.Core.Webhooks
{
    /// <summary>
    /// Response of a webhook call; callers cast it to the concrete response of the event.
    /// </summary>
    public interface IWebhookResponse
    {
    }
}
