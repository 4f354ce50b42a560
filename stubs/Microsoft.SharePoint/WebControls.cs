// Stands in for SharePoint Server's administration page controls (written for this project), as plain ASP.NET
// controls: the layouts page base (renders the form digest that SPUtility.ValidateFormDigest checks), the dialog
// master page with its OK button, the input-form controls, the database and application pool sections, and the
// people picker, whose entities are the encoded claims of the accounts typed into it (separated by ';' or ',').
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page
    {
        private bool responseSent;

        /// <summary>Answers the dialog's post with a script that closes the dialog; the page is not rendered.</summary>
        protected void SendResponseForPopUI()
        {
            Response.Clear();
            Response.Write("<script type=\"text/javascript\">if (window.frameElement && window.frameElement.commitPopup) window.frameElement.commitPopup();</script>");
            responseSent = true;
            Context.ApplicationInstance.CompleteRequest();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScript.RegisterHiddenField(SPUtility.FormDigestField, SPUtility.FormDigest);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!responseSent)
                base.Render(writer);
        }
    }

    /// <summary>The dialog master page; its OK button is the markup's control "OkButton", or one added to the form.</summary>
    public class DialogMaster : MasterPage
    {
        public Button OkButton;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (OkButton == null && Page.Form != null)
            {
                OkButton = new Button { ID = "OkButton", Text = "OK" };
                Page.Form.Controls.Add(OkButton);
            }
        }
    }

    public class InputFormTextBox : TextBox
    {
    }

    public class InputFormCheckBox : CheckBox
    {
    }

    public class InputFormCustomValidator : CustomValidator
    {
    }

    public enum ContentDatabaseSectionMode
    {
        Default,
        ReadOnly
    }

    /// <summary>Database server, name, authentication and failover server of a new database.</summary>
    public class ContentDatabaseSection : CompositeControl
    {
        private readonly TextBox server = new TextBox { ID = "DatabaseServer" };
        private readonly TextBox name = new TextBox { ID = "DatabaseName" };
        private readonly CheckBox windowsAuthentication = new CheckBox { ID = "UseWindowsAuthentication", Checked = true };
        private readonly TextBox userName = new TextBox { ID = "DatabaseUserName" };
        private readonly TextBox password = new TextBox { ID = "DatabasePassword", TextMode = TextBoxMode.Password };
        private readonly TextBox failoverServer = new TextBox { ID = "FailoverDatabaseServer" };

        public ContentDatabaseSectionMode DisplayMode
        {
            get => server.Enabled ? ContentDatabaseSectionMode.Default : ContentDatabaseSectionMode.ReadOnly;
            set
            {
                EnsureChildControls();
                foreach (var control in Controls.OfType<WebControl>())
                    control.Enabled = value != ContentDatabaseSectionMode.ReadOnly;
            }
        }

        public string DatabaseServer { get => Child(server).Text; set => Child(server).Text = value; }

        public string DatabaseName { get => Child(name).Text; set => Child(name).Text = value; }

        public bool UseWindowsAuthentication { get => Child(windowsAuthentication).Checked; set => Child(windowsAuthentication).Checked = value; }

        public string DatabaseUserName { get => Child(userName).Text; set => Child(userName).Text = value; }

        public string DatabasePassword { get => Child(password).Text; set => Child(password).Text = value; }

        public string FailoverDatabaseServer { get => Child(failoverServer).Text; set => Child(failoverServer).Text = value; }

        protected override void CreateChildControls()
        {
            foreach (var control in new WebControl[] { server, name, windowsAuthentication, userName, password, failoverServer })
                Controls.Add(control);
        }

        private T Child<T>(T control)
        {
            EnsureChildControls();
            return control;
        }
    }

    /// <summary>The application pool, chosen by name; a name not in the farm makes a new pool.</summary>
    public class IisWebServiceApplicationPoolSection : CompositeControl
    {
        private readonly TextBox poolName = new TextBox { ID = "ApplicationPoolName", Text = "SharePoint Web Services Default" };

        public void SetSelectedApplicationPool(SPIisWebServiceApplicationPool applicationPool)
        {
            EnsureChildControls();
            poolName.Text = applicationPool?.Name;
        }

        public SPIisWebServiceApplicationPool GetOrCreateApplicationPool()
        {
            EnsureChildControls();
            var pool = SPFarm.Local.All<SPIisWebServiceApplicationPool>().FirstOrDefault(p => string.Equals(p.Name, poolName.Text, StringComparison.OrdinalIgnoreCase));
            if (pool == null)
            {
                pool = new SPIisWebServiceApplicationPool(poolName.Text);
                pool.Update();
            }

            return pool;
        }

        protected override void CreateChildControls()
        {
            Controls.Add(poolName);
        }
    }

    public class PickerEntity
    {
        public string Key { get; set; }

        public bool IsResolved { get; set; }
    }

    public class PeopleEditor : WebControl, IPostBackDataHandler
    {
        public ArrayList Entities { get; } = new ArrayList();

        public ArrayList ResolvedEntities => new ArrayList(Entities.Cast<PickerEntity>().Where(e => e.IsResolved).ToList());

        /// <summary>Resolves an account to its encoded logon claim.</summary>
        public PickerEntity ValidateEntity(PickerEntity needsValidation)
        {
            // Any non-empty text resolves here, to the encoded login of that text; SharePoint's
            // people picker checks the account against its claim providers and leaves an unknown
            // account unresolved.
            var key = needsValidation.Key?.Trim();
            return string.IsNullOrEmpty(key)
                ? new PickerEntity { Key = key }
                : new PickerEntity { Key = SPClaimProviderManager.EncodeLogin(key), IsResolved = true };
        }

        public bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            Entities.Clear();
            foreach (var account in (postCollection[postDataKey] ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                Entities.Add(ValidateEntity(new PickerEntity { Key = account }));
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        /// <summary>
        /// Renders one plain text box holding the keys joined by "; ", in place of SharePoint's
        /// picker with its check-names and browse buttons.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, string.Join("; ", Entities.Cast<PickerEntity>().Select(e => e.Key)));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
    }
}
