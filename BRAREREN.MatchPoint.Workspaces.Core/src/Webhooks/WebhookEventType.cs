/*
 * Webhook events in before/after pairs for create, update and delete.
 */
namespace BRAREREN.MatchPoint.Workspaces.Core.Webhooks
{
    public enum WebhookEventType
    {
        BeforeCreate,
        AfterCreate,
        BeforeUpdate,
        AfterUpdate,
        BeforeDelete,
        AfterDelete,
    }
}
