// Stand-in for PnP Sites Core (OfficeDevPnP.Core), written for this project: the provisioning
// template model, the XML template provider that reads templates from a library of a web, and the
// engine that applies web settings, lists and fields of a template to the in-memory web.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core.Framework.Provisioning.Connectors;
using OfficeDevPnP.Core.Framework.Provisioning.Model;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;

namespace OfficeDevPnP.Core.Framework.Provisioning.Connectors
{
    /// <summary>Reads files of a library (container) of a web.</summary>
    public class FileConnectorBase
    {
        internal string WebUrl, Container;

        internal string GetFile(string fileName) => InMemorySharePoint.ReadFile(WebUrl, Container, fileName);
    }
}

namespace OfficeDevPnP.Core.Framework.Provisioning.Model
{
    public class ProvisioningTemplate
    {
        internal XElement Xml;

        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
        public FileConnectorBase Connector { get; set; }
    }
}

namespace OfficeDevPnP.Core.Framework.Provisioning.Providers
{
    public abstract class TemplateProviderBase
    {
        public FileConnectorBase Connector { get; protected set; }

        public abstract ProvisioningTemplate GetTemplate(string identifier);
    }
}

namespace OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml
{
    using OfficeDevPnP.Core.Framework.Provisioning.Providers;

    public class XMLSharePointTemplateProvider : TemplateProviderBase
    {
        public XMLSharePointTemplateProvider(ClientRuntimeContext cc, string connectionString, string container)
        {
            Connector = new FileConnectorBase { WebUrl = connectionString, Container = container };
        }

        /// <summary>Reads the template file; its first ProvisioningTemplate element (any namespace) is the template.</summary>
        public override ProvisioningTemplate GetTemplate(string identifier)
        {
            var xml = XElement.Parse(Connector.GetFile(identifier));
            var template = xml.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "ProvisioningTemplate")
                ?? throw new Exception("The file " + identifier + " holds no provisioning template.");
            return new ProvisioningTemplate { Xml = template, Connector = Connector };
        }
    }
}

namespace OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers
{
    public enum ProvisioningMessageType { Progress, Error, Warning, Completed, EasterEgg }

    public delegate void ProvisioningMessagesDelegate(string message, ProvisioningMessageType messageType);

    public class ProvisioningTemplateApplyingInformation
    {
        public ProvisioningMessagesDelegate MessagesDelegate { get; set; }
    }

    /// <summary>Applies WebSettings (Title, Description), PropertyBagEntries and Lists/ListInstance (with Fields) after replacing {parameter:Name} tokens.</summary>
    internal static class TemplateEngine
    {
        public static void Apply(Web web, ProvisioningTemplate template, ProvisioningTemplateApplyingInformation info)
        {
            void Report(string message, ProvisioningMessageType type) => info?.MessagesDelegate?.Invoke(message, type);
            try
            {
                var text = template.Parameters.Aggregate(template.Xml.ToString(), (t, p) => t.Replace("{parameter:" + p.Key + "}", p.Value));
                var xml = XElement.Parse(text);
                IEnumerable<XElement> All(string name) => xml.Descendants().Where(e => e.Name.LocalName == name);
                var ctx = web.Context;
                ctx.Load(web);
                ctx.ExecuteQuery();
                foreach (var settings in All("WebSettings"))
                {
                    Report("Web settings", ProvisioningMessageType.Progress);
                    web.Title = (string)settings.Attribute("Title") ?? web.Title;
                    web.Description = (string)settings.Attribute("Description") ?? web.Description;
                }

                foreach (var entry in All("PropertyBagEntry"))
                {
                    Report("Property bag entries", ProvisioningMessageType.Progress);
                    // PnP writes a property bag entry over an existing key only when the entry has
                    // Overwrite set. This stub ignores that attribute and always overwrites.
                    web.W.Properties[(string)entry.Attribute("Key")] = (string)entry.Attribute("Value");
                }

                foreach (var listXml in All("ListInstance"))
                {
                    var title = (string)listXml.Attribute("Title");
                    Report("List instance " + title, ProvisioningMessageType.Progress);
                    var list = web.ListExists(title) ? web.Lists.GetByTitle(title) : web.Lists.Add(new ListCreationInformation
                    {
                        Title = title,
                        TemplateType = (int?)listXml.Attribute("TemplateType") ?? 100,
                    });
                    list.EnableVersioning = (bool?)listXml.Attribute("EnableVersioning") ?? list.EnableVersioning;
                    list.EnableMinorVersions = (bool?)listXml.Attribute("EnableMinorVersions") ?? list.EnableMinorVersions;
                    foreach (var field in listXml.Descendants().Where(e => e.Name.LocalName == "Field"))
                    {
                        var name = (string)field.Attribute("StaticName") ?? (string)field.Attribute("Name");
                        if (!list.Fields.Any(f => f.InternalName == name))
                        {
                            list.Fields.AddFieldAsXml(new XElement(field) { Name = "Field" }.ToString(), true, AddFieldOptions.AddFieldInternalNameHint);
                        }
                    }

                    list.Update();
                    ctx.ExecuteQuery();
                }

                Report("Done", ProvisioningMessageType.Completed);
            }
            catch (Exception ex)
            {
                Report(ex.Message, ProvisioningMessageType.Error);
                throw;
            }
        }
    }
}
