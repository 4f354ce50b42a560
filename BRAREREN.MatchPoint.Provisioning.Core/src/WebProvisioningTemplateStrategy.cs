using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core.Framework.Provisioning.Model;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;
using OfficeDevPnP.Core.Framework.Provisioning.Providers;
using System;
using System.Diagnostics;
using System.Linq;
using BRAREREN.MatchPoint.Common.Context;

namespace BRAREREN.MatchPoint.Provisioning.Core;

/// <summary>
/// Provisioning strategy for a single web. LoadTemplate reads a template from a provider and keeps
/// it in a field. AddParameters and ApplyTemplate both work on that field, so LoadTemplate must be
/// called first. ApplyTemplate opens a context on the target web without a request timeout and
/// records each engine message in the result. On failure, it rethrows with the collected error
/// messages appended.
/// </summary>
public class WebProvisioningTemplateStrategy : IProvisioningStrategy
{
    readonly IClientContextFactory clientContextFactory;
    /// <summary>
    /// Null until LoadTemplate succeeds.
    /// </summary>
    ProvisioningTemplate template;

    public WebProvisioningTemplateStrategy(IClientContextFactory clientContextFactory)
    {
        this.clientContextFactory = clientContextFactory;
    }


    public void AddParameters(BRAREREN.MatchPoint.Common.Provisioning.ProvisioningParameters parameters)
    {
        foreach (var parameter in parameters)
        {
            // The indexer overwrites any parameter the template already defines under the same
            // key.
            template.Parameters[parameter.Key] = parameter.Value;
        }
    }


    public ProvisioningResult ApplyTemplate(string targetWebUrl)
    {
        Stopwatch stopWatch = Stopwatch.StartNew();
        var result = new ProvisioningResult();
        var provisioningTemplateApplyingInformation = new ProvisioningTemplateApplyingInformation()
        {
            MessagesDelegate = delegate (string message, ProvisioningMessageType messageType)
            {
                // Messages are added to the result as the engine reports them, so they are still
                // available in the catch block.
                result.Logs.Add(new ProvisioningLog { message = message, messageType = messageType });
            }
        };

        try
        {
            using (var clientContext = clientContextFactory.Create(targetWebUrl, false))
            {
                clientContext.RequestTimeout = -1;   // No request timeout needed -> Long executing ones possible.
                clientContext.Web.ApplyProvisioningTemplate(template, provisioningTemplateApplyingInformation);
            }

            // Set only on success. A failed run throws and returns no result.
            result.ExecutionDuration = stopWatch.ElapsedMilliseconds;
            return result;
        }
        catch (Exception e)
        {
            // Each error entry is prefixed with "; ". Two errors "A" and "B" give "; A; B", and
            // with no errors the string is "".
            var errorMessages = result.Logs.FindAll((r) => r.messageType == ProvisioningMessageType.Error).Aggregate<ProvisioningLog, string>("", (res, entry) => res + "; " + entry.message);
            throw new Exception("Cannot apply Provisioning template: " + e.Message + " " + e.InnerException?.Message + " "  + errorMessages, e);
        }
    }


    public void LoadTemplate(TemplateProviderBase provider, string templateName)
    {
        try
        {
            template = provider.GetTemplate(templateName);
            // The provider's connector is copied onto the template, which keeps the template tied
            // to its source.
            template.Connector = provider.Connector;
        }
        catch (Exception ex)
        {
            throw new Exception("Cannot load Provisioning template: " + ex.Message, ex);
        }
    }
}
