/*
 * Base factory that chooses a provisioning strategy by template name and classifies tenant
 * templates by suffix.
 */
using Microsoft.Extensions.Logging;
using BRAREREN.MatchPoint.Common.Context;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public abstract class IProvisioningStrategyFactory
{
    public abstract IProvisioningStrategy GetProvisioningStrategy(string templateName);

    /// <summary>
    /// The match is a case-sensitive suffix test. "a.tenant.xml" matches, but "a.Tenant.xml" does
    /// not.
    /// </summary>
    public virtual bool IsTenantTemplate(string templateName)
    {
        return templateName.EndsWith(".tenant.xml");
    }
}
