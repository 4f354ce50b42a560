/*
 * Checks which governance features a tenant has enabled by treating the tenant's stored feature
 * value as GovernanceFeatures bit flags. The Ensure extension methods go through HasFeature and
 * throw when the Revisions or Publishing bit is missing, so a caller can guard a feature-specific
 * operation with one call.
 */
using System;

using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Governance.Core.Common
{
    #region GovernanceFeatureFlags

    public static class FeatureFlags
    {
        public static GovernanceFeatures GovernanceDefaultFeatures = GovernanceFeatures.Publishing | GovernanceFeatures.Revisions;

        public static bool HasFeature(Tenant tenant, GovernanceFeatures requiredFeatures)
        {
            // The casts turn the tenant's stored value into GovernanceFeatures, so both arguments
            // have the same enum type, which HasFlag requires.
            return HasFeature((Enum) (GovernanceFeatures) tenant.Features, (Enum) requiredFeatures);
        }

        public static bool HasFeature(Enum tenantFeatures, Enum requiredFeatures)
        {
            // HasFlag is true only when every bit of requiredFeatures is set, so asking for
            // Publishing | Revisions needs both bits, and a required value of zero is always
            // satisfied.
            return tenantFeatures.HasFlag(requiredFeatures);
        }

        public static void EnsureRevisionFeature(this Tenant tenant)
        {
            if (!HasFeature(tenant, GovernanceFeatures.Revisions))
                throw new Exception($"Revisions feature is not enabled on tenant {tenant.TenantId}");
        }
        public static void EnsurePublishingFeature(this Tenant tenant)
        {
            if (!HasFeature(tenant, GovernanceFeatures.Publishing))
                throw new Exception($"Publishing feature is not enabled on tenant {tenant.TenantId}");
        }


    }
    #endregion

}
