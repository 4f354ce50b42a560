/*
 * Runs one provisioning pass. The factory picks a strategy for the template name, and the template
 * is read from a container on the template web. Parameters are then merged into the loaded
 * template, and the result is applied to the target web. Parameters must come after LoadTemplate
 * because they are written into the loaded template.
 */
using Microsoft.Extensions.Logging;
using BRAREREN.MatchPoint.Common.Context;
using OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml;
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public static class Provisioner
{
    public static void Provision(string actionCreatorLoginName, string targetWebUrl, string templateWebUrl, string templateContainer, string templateName, ProvisioningParameters parameters, IClientContextFactory clientContextFactory, IProvisioningStrategyFactory factory)
    {
        var provisioningStrategy = factory.GetProvisioningStrategy(templateName);
        using (var clientContext = clientContextFactory.Create(templateWebUrl, false))
        {
            // The provider is built on the template-web context, so the template is loaded while
            // that context is still open.
            provisioningStrategy.LoadTemplate(new XMLSharePointTemplateProvider(clientContext, templateWebUrl, templateContainer), templateName);
        }
        if (parameters != null)
        {
            provisioningStrategy.AddParameters(parameters);
        }
        provisioningStrategy.ApplyTemplate(targetWebUrl);
    }
}
