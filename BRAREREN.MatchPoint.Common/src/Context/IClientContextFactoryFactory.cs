/*
 * Creates a per-tenant IClientContextFactory from a tenant id string.
 */
namespace BRAREREN.MatchPoint.Common.Context
{
    public interface IClientContextFactoryFactory
    {
        IClientContextFactory Create(string tenantId);
    }
}
