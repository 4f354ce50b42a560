/*
 * Contract for one way of provisioning: load a template, optionally add parameters, then apply it
 * to a target web.
 */
using OfficeDevPnP.Core.Framework.Provisioning.Providers;
using BRAREREN.MatchPoint.Common.Provisioning;

public interface IProvisioningStrategy
{
    void AddParameters(ProvisioningParameters parameters);
    void LoadTemplate(TemplateProviderBase provider, string templateName);
    BRAREREN.MatchPoint.Provisioning.Core.ProvisioningResult ApplyTemplate(string targetWebUrl);
}
