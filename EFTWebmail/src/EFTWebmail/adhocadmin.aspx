<%@ Page Language="C#" MasterPageFile="~/App_Masters/Default.Master" Inherits="_Default" %>
<%@ Register TagPrefix="ajax" Namespace="AjaxControlToolkit" Assembly="AjaxControlToolkit" %>
<asp:Content ContentPlaceHolderID="cphLeft" runat="server">
    <asp:Image ID="imgConfigurationPages" runat="server" ImageUrl="~/assets/images/configuration.gif" AlternateText="Configuration" />
    <ul class="tabs">
        <li><asp:LinkButton ID="lBtnGeneral" runat="server" Text="General" CommandArgument="general" OnCommand="navButton_Command" CausesValidation="false" /></li>
        <li><asp:LinkButton ID="lBtnAdvanced" runat="server" Text="Advanced" CommandArgument="advanced" OnCommand="navButton_Command" CausesValidation="false" /></li>
        <li><asp:LinkButton ID="lBtnSecurityPolicy" runat="server" Text="Security Policy" CommandArgument="securitypolicy" OnCommand="navButton_Command" CausesValidation="false" /></li>
        <li><asp:LinkButton ID="lBtnLDAP" runat="server" Text="LDAP" CommandArgument="ldap" OnCommand="navButton_Command" CausesValidation="false" /></li>
    </ul>
</asp:Content>
<asp:Content ContentPlaceHolderID="cphCenter" runat="server">
    <div id="jqmSaving" class="jqmWindow"><asp:Image ID="imgSaving" runat="server" ImageUrl="~/assets/images/saving.gif" AlternateText="Saving" /> Saving...</div>
    <div id="jqmAlert" class="jqmWindow"><asp:Image ID="imgSuccess" runat="server" ImageUrl="~/assets/images/success.gif" AlternateText="Saved" /> The settings have been saved.</div>
    <asp:PlaceHolder ID="phGeneral" runat="server">
        <h2>General</h2>
        <asp:Label ID="lblEFTServerIPAddress" runat="server" AssociatedControlID="EFTServerIPAddress" Text="EFT Server address" />
        <asp:TextBox ID="EFTServerIPAddress" runat="server" /><br />
        <asp:Label ID="lblEFTServerPort" runat="server" AssociatedControlID="EFTServerPort" Text="EFT Server port" />
        <asp:TextBox ID="EFTServerPort" runat="server" /><br />
        <asp:Label ID="lblEFTAdminUsername" runat="server" AssociatedControlID="EFTAdminUsername" Text="Administrator user name" />
        <asp:TextBox ID="EFTAdminUsername" runat="server" /><br />
        <asp:Label ID="lblEFTAdminPassword" runat="server" AssociatedControlID="EFTAdminPassword" Text="Administrator password" />
        <asp:TextBox ID="EFTAdminPassword" runat="server" TextMode="Password" /><br />
        <asp:Label ID="lblEFTSite" runat="server" AssociatedControlID="EFTSite" Text="EFT site" />
        <asp:TextBox ID="EFTSite" runat="server" /><br />
        <asp:Label ID="lblSettingsLevel" runat="server" AssociatedControlID="SettingsLevel" Text="Settings level" />
        <asp:TextBox ID="SettingsLevel" runat="server" /><br />
        <asp:Label ID="lblSystemEmail" runat="server" AssociatedControlID="SystemEmail" Text="System e-mail" />
        <asp:TextBox ID="SystemEmail" runat="server" /><br />
        <asp:Label ID="lblAdministratorEmail" runat="server" AssociatedControlID="AdministratorEmail" Text="Administrator e-mail" />
        <asp:TextBox ID="AdministratorEmail" runat="server" /><br />
        <asp:Label ID="lblSMTPServer" runat="server" AssociatedControlID="SMTPServer" Text="SMTP server" />
        <asp:TextBox ID="SMTPServer" runat="server" /><br />
        <asp:Label ID="lblSMTPServerPort" runat="server" AssociatedControlID="SMTPServerPort" Text="SMTP port" />
        <asp:TextBox ID="SMTPServerPort" runat="server" /><br />
        <asp:Label ID="lblSMTPAuthenticate" runat="server" AssociatedControlID="SMTPAuthenticate" Text="SMTP authentication" />
        <asp:DropDownList ID="SMTPAuthenticate" runat="server">
            <asp:ListItem Value="0" Text="Anonymous" />
            <asp:ListItem Value="1" Text="Basic" />
            <asp:ListItem Value="2" Text="NTLM" />
            <asp:ListItem Value="3" Text="Pre-authenticate" />
        </asp:DropDownList><br />
        <asp:Label ID="lblSMTPDomain" runat="server" AssociatedControlID="SMTPDomain" Text="SMTP domain" Visible="false" />
        <asp:TextBox ID="SMTPDomain" runat="server" Visible="false" /><br />
        <asp:Label ID="lblSendUserName" runat="server" AssociatedControlID="SendUserName" Text="SMTP user name (domain\user)" />
        <asp:TextBox ID="SendUserName" runat="server" /><br />
        <asp:Label ID="lblSendPassword" runat="server" AssociatedControlID="SendPassword" Text="SMTP password" />
        <asp:TextBox ID="SendPassword" runat="server" TextMode="Password" /><br />
        <asp:Label ID="lblLogPath" runat="server" AssociatedControlID="LogPath" Text="Log folder" />
        <asp:TextBox ID="LogPath" runat="server" /><br />
        <asp:Label ID="lblLogLevel" runat="server" AssociatedControlID="LogLevel" Text="Log level" />
        <asp:DropDownList ID="LogLevel" runat="server">
            <asp:ListItem Value="0" Text="None" />
            <asp:ListItem Value="1" Text="Error" />
            <asp:ListItem Value="2" Text="Events" />
            <asp:ListItem Value="3" Text="Info" />
            <asp:ListItem Value="4" Text="Verbose" />
            <asp:ListItem Value="5" Text="Internal" />
        </asp:DropDownList><br />
        <asp:RegularExpressionValidator ID="regExValidatorSystemEmail" runat="server" ControlToValidate="SystemEmail" Display="None" ValidationGroup="General"
            ValidationExpression="^([a-zA-Z0-9_\-\.]+)@(([a-zA-Z0-9\-]+\.)+)([a-zA-Z]{2,4})$" ErrorMessage="The system e-mail is not a valid e-mail address." />
        <ajax:ValidatorCalloutExtender ID="vceExValidatorEmail" runat="server" TargetControlID="regExValidatorSystemEmail" CssClass="validationExtender"
            WarningIconImageUrl="~/assets/images/warning.gif" CloseImageUrl="~/assets/images/close.gif" />
        <asp:Button ID="btnSaveGeneral" runat="server" Text="Save" CommandArgument="general" OnCommand="saveButton_Command" ValidationGroup="General" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="phAdvanced" runat="server" Visible="false">
        <h2>Advanced</h2>
        <asp:Label ID="lblFileServerHostURL" runat="server" AssociatedControlID="FileServerHostURL" Text="EFT web client URL" />
        <asp:TextBox ID="FileServerHostURL" runat="server" /><br />
        <asp:Label ID="lblCacheDurationnEFTUsersMins" runat="server" AssociatedControlID="CacheDurationnEFTUsersMins" Text="Cache EFT users for" />
        <asp:TextBox ID="CacheDurationnEFTUsersMins" runat="server" /><br />
        <asp:Label ID="lblCacheDurationnEFTUsersMins2" runat="server" Text="minutes" /><br />
        <asp:Label ID="lblWaitForUploadsDurationSecs" runat="server" AssociatedControlID="WaitForUploadsDurationSecs" Text="Wait for uploads for" />
        <asp:TextBox ID="WaitForUploadsDurationSecs" runat="server" /><br />
        <asp:Label ID="lblWaitForUploadsDurationSecs2" runat="server" Text="seconds" /><br />
        <asp:Label ID="lblURLPattern" runat="server" AssociatedControlID="URLPattern" Text="Download URL" />
        <asp:TextBox ID="URLPattern" runat="server" /><br />
        <asp:RadioButtonList ID="EmailTemplateFormat" runat="server" RepeatDirection="Horizontal">
            <asp:ListItem Value="0" Text="HTML e-mail" />
            <asp:ListItem Value="1" Text="Plain text e-mail" />
        </asp:RadioButtonList>
        <asp:CheckBox ID="RemoveImageLogoAttachment" runat="server" Text="Attach the logo to HTML e-mail" /><br />
        <asp:Button ID="btnSaveAdvanced" runat="server" Text="Save" CommandArgument="advanced" OnCommand="saveButton_Command" ValidationGroup="Advanced" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="phSecurityPolicy" runat="server" Visible="false">
        <h2>Security Policy</h2>
        <asp:Label ID="lblEmailBehavior" runat="server" AssociatedControlID="EmailBehavior" Text="E-mail behavior" />
        <asp:DropDownList ID="EmailBehavior" runat="server">
            <asp:ListItem Value="1" Text="User name and password in one e-mail to the recipient" />
            <asp:ListItem Value="2" Text="User name and password in separate e-mails to the recipient" />
            <asp:ListItem Value="3" Text="User name and password in separate e-mails to the sender" />
            <asp:ListItem Value="4" Text="User name to the recipient, password to the sender" />
            <asp:ListItem Value="5" Text="Single-click authentication" />
        </asp:DropDownList><br />
        <asp:Label ID="lblPasswordEmailOffset" runat="server" AssociatedControlID="PasswordEmailOffset" Text="Delay the password e-mail by" />
        <asp:TextBox ID="PasswordEmailOffset" runat="server" /><br />
        <asp:Label ID="lblPasswordEmailOffset2" runat="server" Text="seconds" /><br />
        <asp:RadioButton ID="RadioBlackList" runat="server" GroupName="DestinationDomainFilter" Text="Block these destination domains" Checked="true" />
        <asp:RadioButton ID="RadioWhiteList" runat="server" GroupName="DestinationDomainFilter" Text="Allow only these destination domains" />
        <asp:TextBox ID="DestinationDomainBox" runat="server" /><br />
        <h3>Download permissions</h3>
        <asp:CheckBox ID="DefaultPermissionMask_Upload" runat="server" Text="Upload" />
        <asp:CheckBox ID="DefaultPermissionMask_Download" runat="server" Text="Download" />
        <asp:CheckBox ID="DefaultPermissionMask_Append" runat="server" Text="Append" />
        <asp:CheckBox ID="DefaultPermissionMask_Delete" runat="server" Text="Delete files" />
        <asp:CheckBox ID="DefaultPermissionMask_Rename" runat="server" Text="Rename" />
        <asp:CheckBox ID="DefaultPermissionMask_CreateFolder" runat="server" Text="Create folders" />
        <asp:CheckBox ID="DefaultPermissionMask_DeleteFolder" runat="server" Text="Delete folders" />
        <asp:CheckBox ID="DefaultPermissionMask_ShowFilesAndFolders" runat="server" Text="Show files and folders" />
        <asp:CheckBox ID="DefaultPermissionMask_ShowHiddenFiles" runat="server" Text="Show hidden files" />
        <asp:CheckBox ID="DefaultPermissionMask_ShowReadOnlyFiles" runat="server" Text="Show read-only files" />
        <h3>Upload permissions</h3>
        <asp:CheckBox ID="UploadPermissionMask_Upload" runat="server" Text="Upload" />
        <asp:CheckBox ID="UploadPermissionMask_Download" runat="server" Text="Download" />
        <asp:CheckBox ID="UploadPermissionMask_Append" runat="server" Text="Append" />
        <asp:CheckBox ID="UploadPermissionMask_Delete" runat="server" Text="Delete files" />
        <asp:CheckBox ID="UploadPermissionMask_Rename" runat="server" Text="Rename" />
        <asp:CheckBox ID="UploadPermissionMask_CreateFolder" runat="server" Text="Create folders" />
        <asp:CheckBox ID="UploadPermissionMask_DeleteFolder" runat="server" Text="Delete folders" />
        <asp:CheckBox ID="UploadPermissionMask_ShowFilesAndFolders" runat="server" Text="Show files and folders" />
        <asp:CheckBox ID="UploadPermissionMask_ShowHiddenFiles" runat="server" Text="Show hidden files" />
        <asp:CheckBox ID="UploadPermissionMask_ShowReadOnlyFiles" runat="server" Text="Show read-only files" />
        <asp:Label ID="lblExpirydays" runat="server" AssociatedControlID="Expirydays" Text="Accounts expire after" />
        <asp:TextBox ID="Expirydays" runat="server" /><br />
        <asp:Label ID="lblExpirydays2" runat="server" Text="days" /><br />
        <asp:Label ID="lblTempUserNameLength" runat="server" AssociatedControlID="TempUserNameLength" Text="Temporary user name length" />
        <asp:TextBox ID="TempUserNameLength" runat="server" /><br />
        <asp:Label ID="lblTempUserNameLength2" runat="server" Text="characters" /><br />
        <asp:Button ID="btnSaveSecurityPolicy" runat="server" Text="Save" CommandArgument="securitypolicy" OnCommand="saveButton_Command" ValidationGroup="SecurityPolicy" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="phLDAP" runat="server" Visible="false">
        <h2>LDAP</h2>
        <asp:CheckBox ID="SetFromFieldWithEmail" runat="server" />
        <asp:Label ID="lblSetFromFieldWithEmail" runat="server" AssociatedControlID="SetFromFieldWithEmail" Text="Set the From field with the sender's directory e-mail" /><br />
        <asp:CheckBox ID="LockFromField" runat="server" />
        <asp:Label ID="lblLockFromField" runat="server" AssociatedControlID="LockFromField" Text="Lock the From field" /><br />
        <asp:Label ID="lblAttributes" runat="server" AssociatedControlID="Attributes" Text="Attributes" />
        <asp:TextBox ID="Attributes" runat="server" /><br />
        <asp:Label ID="lblSearchFilter" runat="server" AssociatedControlID="SearchFilter" Text="Search filter" />
        <asp:TextBox ID="SearchFilter" runat="server" /><br />
        <asp:Label ID="lblSenderEmailDisplayAttribute" runat="server" AssociatedControlID="SenderEmailDisplayAttribute" Text="E-mail attribute" />
        <asp:TextBox ID="SenderEmailDisplayAttribute" runat="server" /><br />
        <asp:Label ID="lblScope" runat="server" AssociatedControlID="Scope" Text="Search scope" />
        <asp:DropDownList ID="Scope" runat="server">
            <asp:ListItem Value="Base" Text="Base" />
            <asp:ListItem Value="OneLevel" Text="One level" />
            <asp:ListItem Value="Subtree" Text="Subtree" />
        </asp:DropDownList><br />
        <asp:Button ID="btnSaveLDAP" runat="server" Text="Save" CommandArgument="ldap" OnCommand="saveButton_Command" ValidationGroup="LDAP" />
    </asp:PlaceHolder>
</asp:Content>
<asp:Content ContentPlaceHolderID="cphRight" runat="server">
    <asp:Image ID="imgContentHelp" runat="server" ImageUrl="~/assets/images/help.gif" AlternateText="Help" />
    <asp:Repeater ID="rptrHelp" runat="server" OnItemDataBound="rptrHelp_ItemDataBound">
        <ItemTemplate><asp:Literal ID="litHelp" runat="server" /></ItemTemplate>
    </asp:Repeater>
    <asp:Image ID="imgHelpBottom" runat="server" ImageUrl="~/assets/images/help-bottom.gif" AlternateText="" />
</asp:Content>
