<%@ Page Language="C#" Inherits="BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.ADMIN.EditForm, BRAREREN.MatchPoint.SharePoint.Api.ServiceApp" MasterPageFile="~/_layouts/15/dialog.master" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>

<asp:Content ContentPlaceHolderID="PlaceHolderDialogHeaderPageTitle" runat="server">
    <asp:Literal ID="TitleLiteral" runat="server" />
</asp:Content>

<asp:Content ContentPlaceHolderID="PlaceHolderDialogDescription" runat="server">
    <asp:Literal ID="DescriptionLiteral" runat="server" />
</asp:Content>

<asp:Content ContentPlaceHolderID="PlaceHolderDialogBodyMainSection" runat="server">
    <asp:Panel ID="StartServiceMessagePanel" runat="server">
        <p>Start the MatchPoint Api Service on a server of the farm before using this service application.</p>
    </asp:Panel>
    <asp:Label ID="ErrorLabel" runat="server" />

    <h3>Name</h3>
    <SharePoint:InputFormTextBox ID="ServiceAppNameTextBox" runat="server" />
    <SharePoint:InputFormCustomValidator ID="ServiceAppNameValidator" ControlToValidate="ServiceAppNameTextBox"
        OnServerValidate="ServiceAppNameValidator_Validate" runat="server" />

    <h3>Database</h3>
    <SharePoint:ContentDatabaseSection ID="DatabaseSection" runat="server" />

    <h3>Application pool</h3>
    <SharePoint:IisWebServiceApplicationPoolSection ID="ApplicationPoolSection" runat="server" />

    <h3>Anonymous access</h3>
    <SharePoint:InputFormCheckBox ID="AnonymousAccessCheckBox" Text="Enable anonymous access" runat="server" />

    <h3>Authentication</h3>
    <p>Domain <SharePoint:InputFormTextBox ID="UserDomainTextBox" runat="server" /></p>
    <p>User name <SharePoint:InputFormTextBox ID="UserNameTextBox" runat="server" /></p>
    <p>Password <SharePoint:InputFormTextBox ID="UserPasswordTextBox" runat="server" TextMode="Password" /></p>
    <p>ADFS host name <SharePoint:InputFormTextBox ID="AdfsHostNameTextBox" runat="server" /></p>
    <p>ADFS relying party identifier <SharePoint:InputFormTextBox ID="AdfsRelyingPartyIdentifierTextBox" runat="server" /></p>

    <h3>License</h3>
    <p>License holder <SharePoint:InputFormTextBox ID="LicenseHolderTextBox" runat="server" /></p>
    <p>License key <SharePoint:InputFormTextBox ID="LicenseKeyTextBox" runat="server" /></p>

    <h3>Administrators</h3>
    <SharePoint:PeopleEditor ID="AdminPeoplePicker" runat="server" />
</asp:Content>
