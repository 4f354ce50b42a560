/*
 * Runs a dialog page that either creates a new MatchPoint Api service application or edits an
 * existing one, chosen by whether the "ID" request parameter resolves to an instance. OnInit fills
 * the controls from the instance, or prepares an empty create form, and hooks the dialog master's
 * OK button to OkButton_Click. That handler, the name validator and OnInit each look the instance
 * up again through LoadServiceApplication, so the ID parameter alone decides which instance a
 * request works on. On save, an existing instance has its child settings, administrators and pool
 * rewritten. A new one is built, provisioned, given a proxy in the default proxy group and, on a
 * single-server farm, its local service instance is started.
 */
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.ADMIN
{
    /// <summary>
    /// Create or edit form for a "MatchPoint Api Service Application" service application instance
    /// </summary>
    public class EditForm : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.Literal DescriptionLiteral;
        protected System.Web.UI.WebControls.Literal TitleLiteral;
        protected InputFormTextBox ServiceAppNameTextBox;
        protected InputFormCustomValidator ServiceAppNameValidator;
        protected ContentDatabaseSection DatabaseSection;
        protected IisWebServiceApplicationPoolSection ApplicationPoolSection;
        protected InputFormCheckBox AnonymousAccessCheckBox;
        protected System.Web.UI.WebControls.Label ErrorLabel;
        protected System.Web.UI.WebControls.Panel StartServiceMessagePanel;
        protected InputFormTextBox UserDomainTextBox;
        protected InputFormTextBox UserNameTextBox;
        protected InputFormTextBox UserPasswordTextBox;
        protected InputFormTextBox AdfsHostNameTextBox;
        protected InputFormTextBox AdfsRelyingPartyIdentifierTextBox;
        protected InputFormTextBox LicenseHolderTextBox;
        protected InputFormTextBox LicenseKeyTextBox;
        protected PeopleEditor AdminPeoplePicker;

        /// <summary>
        /// Initializes the form
        /// </summary>
        /// <param name="e">The event arguments</param>
        protected override void OnInit(EventArgs e)
        {
            // The base page runs its initialization before any control on this page is filled.
            base.OnInit(e);
            DescriptionLiteral.Text = "Specify the name, database and application pool for this MatchPoint Api Service Application.";

            // If this is an existing instance, then fill the fields with the current values
            ApiServiceApplication serviceApp = LoadServiceApplication();
            // A resolved instance means edit mode; null means the form creates a new instance.
            if (serviceApp != null)
            {
                InitializeForEdit(serviceApp);
            }
            else
            {
                InitializeForCreate();
            }

            (Page.Master as DialogMaster).OkButton.Click += new EventHandler(OkButton_Click);

            // Runs data binding after the controls have their values, so any binding expressions
            // read the filled-in state.
            this.DataBind();
        }

        #region Private methods

        /// <summary>
        /// Load the configuration service application from the
        /// web application's request parameter or return null to
        /// create a new instance.
        /// </summary>
        /// <returns>The service application instance</returns>
        private ApiServiceApplication LoadServiceApplication()
        {
            // HttpRequest's indexer checks the query string, form, cookies and server variables in
            // turn, so an "ID" from any of them selects edit mode.
            String id = Request["ID"];
            // No ID means a new instance, so null is returned.
            if (null != id)
            {
                ApiService appService = SPFarm.Local.Services.GetValue<ApiService>();
                // If the farm-level service is not registered, there is nothing to edit and null
                // is returned as well.
                if (appService != null)
                {
                    try
                    {
                        // A malformed ID makes new Guid throw, and that or any lookup failure is
                        // rethrown as an ArgumentException naming the ID. An application of
                        // another type becomes null through "as", which leads to the create path.
                        return appService.Applications[(new Guid(id))] as ApiServiceApplication;
                    }
                    catch (Exception)
                    {
                        throw new ArgumentException(
                            String.Format("Config service application '{0}' not found.", id));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Initializes the form by filling in values of an existing service application instance
        /// in a modal (popup) form.
        /// </summary>
        /// <param name="serviceApp">The service application instance</param>
        private void InitializeForEdit(ApiServiceApplication serviceApp)
        {
            // Passwords are never copied into the form. UpdateServiceApplication treats an empty
            // password box as "keep the stored password".
            ServiceAppNameTextBox.Text = serviceApp.Name;
            TitleLiteral.Text = "Edit MatchPoint Api Service Application";
            AnonymousAccessCheckBox.Checked = serviceApp.AnonymousAccessEnabled;

            // The database is shown read-only because UpdateServiceApplication can change only its
            // credentials, never its server or name.
            DatabaseSection.DisplayMode = ContentDatabaseSectionMode.ReadOnly;
            DatabaseSection.DatabaseServer = serviceApp.Database.ServiceInstance.NormalizedDataSource;
            DatabaseSection.DatabaseName = serviceApp.Database.Name;

            // A stored SQL user name means SQL authentication. An empty or null one is shown as
            // Windows authentication.
            if (!String.IsNullOrEmpty(serviceApp.Database.Username))
            {
                DatabaseSection.UseWindowsAuthentication = false;
                DatabaseSection.DatabaseUserName = serviceApp.Database.Username;
            }
            else
            {
                DatabaseSection.UseWindowsAuthentication = true;
            }

            // License and authentication settings may be missing on an instance. The fields then
            // stay empty, and UpdateServiceApplication creates the objects on save.
            if (serviceApp.LicenseInformation != null)
            {
                LicenseHolderTextBox.Text = serviceApp.LicenseInformation.LicenseHolder;
                LicenseKeyTextBox.Text = serviceApp.LicenseInformation.LicenseKey;
            }

            if (serviceApp.AuthenticationConfig != null)
            {
                UserDomainTextBox.Text = serviceApp.AuthenticationConfig.Domain;
                UserNameTextBox.Text = serviceApp.AuthenticationConfig.UserName;

                AdfsHostNameTextBox.Text = serviceApp.AuthenticationConfig.AdfsHostName;
                AdfsRelyingPartyIdentifierTextBox.Text = serviceApp.AuthenticationConfig.AdfsRelyingPartyIdentifier;
            }

            // The failover server is shown only when one is configured.
            if (serviceApp.Database.FailoverServer != null)
            {
                DatabaseSection.FailoverDatabaseServer = serviceApp.Database.FailoverServer.Address;
            }

            // Fills the people picker so that saving without changes writes back the same
            // administrators.
            this.SetUsers(serviceApp.Administrators);
            ApplicationPoolSection.SetSelectedApplicationPool(serviceApp.ApplicationPool);
            // The manual-start hint applies only to creation.
            StartServiceMessagePanel.Visible = false;
        }

        /// <summary>
        /// Each login is checked by a throwaway PeopleEditor and then forced to resolved, so it
        /// shows up in AdminPeoplePicker.ResolvedEntities when the form is saved. A null list
        /// leaves the picker empty.
        /// </summary>
        private void SetUsers(IEnumerable<string> loginNames)
        {
            if (loginNames == null) return;

            foreach(var login in loginNames)
            {
                var pickerEntity = new PickerEntity();
                var peopleEditor = new PeopleEditor();
                pickerEntity.Key = login;
                pickerEntity = peopleEditor.ValidateEntity(pickerEntity);
                pickerEntity.IsResolved = true;
                AdminPeoplePicker.Entities.Add(pickerEntity);
            }
        }

        /// <summary>
        /// Initializes the form for creating a new service application instance
        /// in a modal (popup) form.
        /// </summary>
        private void InitializeForCreate()
        {
            TitleLiteral.Text = "Create new MatchPoint Api Service Application";
            // Shows the hint only on a multi-server farm where no server has an online service
            // instance yet (see IsManualServiceStartRequired).
            StartServiceMessagePanel.Visible = IsManualServiceStartRequired(); 
        }

        /// <summary>
        /// Handles the "click" event for the OK button in the popup
        /// and either creates a new service application instance or
        /// updates an existing one.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void OkButton_Click(object sender, EventArgs e)
        {
            // Page.IsValid includes ServiceAppNameValidator, so an invalid name stops both create
            // and update.
            if (Page.IsValid)
            {
                // SharePoint's form digest check throws if the post lacks a valid digest, before
                // any farm object is changed.
                SPUtility.ValidateFormDigest();
                // The long operation shows a progress page while provisioning runs. Disposing it
                // ends the operation even when an exception escapes.
                using (var longOperation = new SPLongOperation(this.Page))
                {
                    longOperation.Begin();
                    try
                    {
                        // Looked up again, because the instance loaded in OnInit is not kept
                        // between requests.
                        ApiServiceApplication serviceApp = LoadServiceApplication();
                        if (serviceApp == null)
                        {
                            CreateServiceApplication();
                        }
                        else
                        {
                            UpdateServiceApplication(serviceApp);
                        }
                        // Closes the popup dialog and reports success to its opener.
                        base.SendResponseForPopUI();
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged. The bare throw keeps the original exception
                        // and stack for the caller.
                        Logger.Error(Logger.Category.Server, "Exception: {0}", ex.Message);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the "Validate" event for the TextBox displaying the service application name.
        /// </summary>
        /// <param name="source">The input source</param>
        /// <param name="args">The event arguments</param>
        protected void ServiceAppNameValidator_Validate(object source, ServerValidateEventArgs args)
        {
            // Valid by default, so an unchanged name passes without calling ValidateName.
            args.IsValid = true;
            ApiServiceApplication serviceApp = LoadServiceApplication();
            // Editing while keeping the name, compared without regard to case (for example "Api"
            // against "api"), skips the check so the instance's own name is not tested again. New
            // instances and renamed ones are always checked.
            if (serviceApp == null ||
                !serviceApp.Name.Equals(args.Value, StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    // ValidateName signals an unacceptable name by throwing ArgumentException. Its
                    // message becomes the validator's error text.
                    ApiServiceApplicationCreator.ValidateName(args.Value);
                }
                catch (ArgumentException ex)
                {
                    ((InputFormCustomValidator)source).ErrorMessage = ex.Message;
                    args.IsValid = false;
                    // Puts the cursor back in the name box so the user can correct it.
                    ServiceAppNameTextBox.Focus();
                }
            }
        }

        /// <summary>
        /// Saves the changes to the service application instance
        /// </summary>
        /// <param name="serviceApp">The service application instance</param>
        private void UpdateServiceApplication(ApiServiceApplication serviceApp)
        {
            // Database credentials are written only when SQL authentication is chosen; switching
            // to Windows authentication leaves stored credentials unchanged. Passwords are never
            // shown in the form, so an empty one keeps the stored password.
            if (!DatabaseSection.UseWindowsAuthentication)
            {
                // When using Windows authentication, no username or password is specified
                serviceApp.Database.Username = DatabaseSection.DatabaseUserName;
                // An empty password keeps the stored one, because the form never shows the current
                // password.
                serviceApp.Database.Password = String.IsNullOrEmpty(DatabaseSection.DatabasePassword) ? serviceApp.Database.Password : DatabaseSection.DatabasePassword;
                // The database credentials are persisted on their own, before the service
                // application itself.
                serviceApp.Database.Update(true);
            }

            if (serviceApp.LicenseInformation == null)
            {
                // A missing license object is created with the instance as its parent, so it can
                // be saved with Update.
                serviceApp.LicenseInformation = new LicenseInformation(serviceApp);
            }

            serviceApp.LicenseInformation.LicenseHolder = LicenseHolderTextBox.Text;
            serviceApp.LicenseInformation.LicenseKey = LicenseKeyTextBox.Text;
            // The license is saved even when both boxes are empty, which clears any stored values.
            serviceApp.LicenseInformation.Update(true);

            if (serviceApp.AuthenticationConfig == null)
            {
                // As with the license, a missing authentication object is created under the
                // instance.
                serviceApp.AuthenticationConfig = new AuthenticationConfig(serviceApp);
            }

            // Only resolved picker entries are stored, by their key. Unresolved names typed into
            // the picker are dropped.
            serviceApp.Administrators = AdminPeoplePicker.ResolvedEntities.Cast<PickerEntity>().Select(entity => entity.Key).ToList();
            serviceApp.AuthenticationConfig.UserName = UserNameTextBox.Text;
            serviceApp.AuthenticationConfig.Domain = UserDomainTextBox.Text;
            serviceApp.AuthenticationConfig.AdfsHostName = this.AdfsHostNameTextBox.Text;
            serviceApp.AuthenticationConfig.AdfsRelyingPartyIdentifier = this.AdfsRelyingPartyIdentifierTextBox.Text;
            // Same rule as the database password: an empty box keeps the stored password.
            serviceApp.AuthenticationConfig.Password = String.IsNullOrEmpty(UserPasswordTextBox.Text) ? serviceApp.AuthenticationConfig.Password : UserPasswordTextBox.Text;
            serviceApp.AuthenticationConfig.Update(true);

            serviceApp.Name = ServiceAppNameTextBox.Text;
            // Returns either the pool selected in the section or a newly created one.
            serviceApp.ApplicationPool = ApplicationPoolSection.GetOrCreateApplicationPool();
            serviceApp.AnonymousAccessEnabled = AnonymousAccessCheckBox.Checked;

            // The child objects are saved first, then the instance's own name, pool and anonymous
            // setting are persisted here.
            serviceApp.Update(true);
        }

        /// <summary>
        /// Creates a new service application instance in the current farm
        /// and starts the local service instance
        /// </summary>
        private void CreateServiceApplication()
        {

            // The farm-level service that becomes the parent of the new instance.
            ApiService appService = SPFarm.Local.Services.GetValue<ApiService>();

            // Using this factory method makes sure the object identifier doesn't clash with existing objects
            SPDatabaseParameters databaseParameters = SPDatabaseParameters.CreateParameters(
                DatabaseSection.DatabaseName,
                DatabaseSection.DatabaseServer,
                DatabaseSection.DatabaseUserName,
                DatabaseSection.DatabasePassword,
                DatabaseSection.FailoverDatabaseServer,
                SPDatabaseParameterOptions.None);

            // The settings objects are built without a parent here; the creator factory receives
            // them and attaches them.
            LicenseInformation licenseInformation = new LicenseInformation
            {
                LicenseHolder = LicenseHolderTextBox.Text,
                LicenseKey = LicenseKeyTextBox.Text
            };

            AuthenticationConfig authenticationConfig = new AuthenticationConfig
            {
                UserName = UserNameTextBox.Text,
                Domain = UserDomainTextBox.Text,
                AdfsHostName = AdfsHostNameTextBox.Text,
                AdfsRelyingPartyIdentifier = AdfsRelyingPartyIdentifierTextBox.Text,
                Password = UserPasswordTextBox.Text
            };

            // The administrators are taken the same way as in UpdateServiceApplication, by the
            // keys of resolved picker entries.
            ApiServiceApplication serviceApp = ApiServiceApplicationCreator.Create(
                ServiceAppNameTextBox.Text,
                appService,
                ApplicationPoolSection.GetOrCreateApplicationPool(),
                databaseParameters,
                AnonymousAccessCheckBox.Checked,
                licenseInformation,
                authenticationConfig,
                AdminPeoplePicker.ResolvedEntities.Cast<PickerEntity>().Select(entity => entity.Key).ToList());

            // Provisions the new instance so it becomes usable.
            serviceApp.Provision();

            // The proxy is named after the instance, for example "Search" becomes "Search Proxy".
            // It points at the instance's Uri through the farm-level proxy.
            ApiServiceApplicationProxy proxy = new ApiServiceApplicationProxy(ServiceAppNameTextBox.Text + " Proxy", SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>(), serviceApp.Uri);
            proxy.Provision();

            // Add to the Default proxy group
            SPServiceApplicationProxyGroup defaultProxyGroup = SPServiceApplicationProxyGroup.Default;
            // Adding the proxy to the default group connects it to web applications that use the
            // default proxy group. Update(true) persists the group.
            defaultProxyGroup.Add(proxy);
            defaultProxyGroup.Update(true);

            // Runs last, so an instance-start failure, which is only logged, cannot undo the
            // creation.
            StartLocalServiceInstance();
        }

        /// <summary>
        /// A farm counts as single-server when exactly one server has a role other than Invalid;
        /// there StartLocalServiceInstance starts the instance itself. Otherwise a manual start is
        /// needed only when no server has an online instance. For example, with three servers and
        /// one online instance the result is false.
        /// </summary>
        private static bool IsManualServiceStartRequired()
        {
            // Only one application server? No need to start the service manually
            if (SPFarm.Local.Servers.Count(s => s.Role != SPServerRole.Invalid) == 1)
                return false;

            // No service instance online yet? The service has to be started manually
            return SPFarm.Local.Servers.Select(server => server.ServiceInstances.GetValue<ApiServiceInstance>()).All(service => service == null || service.Status != SPObjectStatus.Online);
        }

        /// <summary>
        /// Starts the instance only on a single-server farm, matching IsManualServiceStartRequired.
        /// On larger farms the administrator starts it.
        /// </summary>
        private static void StartLocalServiceInstance()
        {
            if (SPFarm.Local.Servers.Count(s => s.Role != SPServerRole.Invalid) == 1)
            {
                var localService = SPServer.Local.ServiceInstances.GetValue<ApiServiceInstance>();
                // A missing instance or one already online is left alone.
                if (localService != null && localService.Status != SPObjectStatus.Online)
                {
                    try
                    {
                        Logger.Trace(Logger.Category.Server, "Starting ApiServiceInstance on server '{0}'.", SPServer.Local.Name);
                        localService.Provision();
                    }
                    catch (Exception)
                    {
                        // The failure is logged and swallowed, so the service application stays
                        // created even if its instance did not start.
                        Logger.Error(Logger.Category.Server, "Failed to start ApiServiceInstance on server '{0}'.", SPServer.Local.Name);
                    }
                }
            }
        }
        #endregion
    }
}
