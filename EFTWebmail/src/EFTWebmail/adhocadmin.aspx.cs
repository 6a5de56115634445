/*
 * Shows and saves application settings in four panels (general, advanced, security policy, LDAP),
 * reading and writing them through a ConfigurationHelper. Control IDs double as setting keys.
 * LoadSettings and SaveSettings walk a panel's direct child controls, find the setting named by
 * each ID (or by a radio button's group name), and map values to and from text boxes, lists, check
 * boxes and two eleven-character permission masks. Page_Load reads the setting list and the help
 * and required-field XML paths, wires help hints and client handlers, and rebuilds the
 * required-field validators on every request. navButton_Command switches panels and reloads them
 * from configuration; saveButton_Command saves one panel and queues client scripts that grey out
 * dependent fields and flash a confirmation.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.Collections.Generic;
using CaldaVel.SAT.Configuration;
 
public partial class _Default : System.Web.UI.Page
{

    #region Controls
    /// <summary>
    /// Server controls declared in the markup; for most inputs the ID is also the configuration key
    /// that LoadSettings, SaveSettings and FindChildControls look up.
    /// </summary>
    protected Image imgConfigurationPages;
    protected LinkButton lBtnGeneral;
    protected LinkButton lBtnAdvanced;
    protected LinkButton lBtnSecurityPolicy;
    protected LinkButton lBtnLDAP;
    protected Image imgSaving;
    protected Image imgSuccess;
    protected Label lblEFTServerIPAddress;
    protected TextBox EFTServerIPAddress;
    protected Label lblEFTServerPort;
    protected TextBox EFTServerPort;
    protected Label lblEFTAdminUsername;
    protected TextBox EFTAdminUsername;
    protected Label lblEFTAdminPassword;
    protected TextBox EFTAdminPassword;
    protected Label lblEFTSite;
    protected TextBox EFTSite;
    protected Label lblSettingsLevel;
    protected TextBox SettingsLevel;
    protected Label lblSystemEmail;
    protected TextBox SystemEmail;
    protected Label lblAdministratorEmail;
    protected TextBox AdministratorEmail;
    protected Label lblSMTPServer;
    protected TextBox SMTPServer;
    protected Label lblSMTPServerPort;
    protected TextBox SMTPServerPort;
    protected Label lblSMTPAuthenticate;
    protected DropDownList SMTPAuthenticate;
    protected Label lblSMTPDomain;
    protected TextBox SMTPDomain;
    protected Label lblSendUserName;
    protected TextBox SendUserName;
    protected Label lblSendPassword;
    protected TextBox SendPassword;
    protected Label lblLogPath;
    protected TextBox LogPath;
    protected Label lblLogLevel;
    protected DropDownList LogLevel;
    protected Button btnSaveGeneral;
    protected RegularExpressionValidator regExValidatorSystemEmail;
    protected AjaxControlToolkit.ValidatorCalloutExtender vceExValidatorEmail;
    protected PlaceHolder phGeneral;
    protected Label lblFileServerHostURL;
    protected TextBox FileServerHostURL;
    protected Label lblCacheDurationnEFTUsersMins;
    protected TextBox CacheDurationnEFTUsersMins;
    protected Label lblCacheDurationnEFTUsersMins2;
    protected Label lblWaitForUploadsDurationSecs;
    protected TextBox WaitForUploadsDurationSecs;
    protected Label lblWaitForUploadsDurationSecs2;
    protected Label lblURLPattern;
    protected TextBox URLPattern;
    protected RadioButtonList EmailTemplateFormat;
    protected CheckBox RemoveImageLogoAttachment;
    protected Button btnSaveAdvanced;
    protected PlaceHolder phAdvanced;
    protected Label lblEmailBehavior;
    protected DropDownList EmailBehavior;
    protected Label lblPasswordEmailOffset;
    protected TextBox PasswordEmailOffset;
    protected Label lblPasswordEmailOffset2;
    /// <summary>
    /// These two radio buttons decide how DestinationDomainBox is saved: SaveSettings writes the
    /// box text to BlackListDestinationDomain or to WhiteListDestinationDomain.
    /// </summary>
    protected RadioButton RadioBlackList;
    protected RadioButton RadioWhiteList;
    protected TextBox DestinationDomainBox;
    /// <summary>
    /// All ten DefaultPermissionMask_ check boxes map to the one DefaultPermissionMask setting.
    /// That setting is an eleven-character string of 'x' and '-' whose sixth position (index 5) is
    /// bound to no box.
    /// </summary>
    protected CheckBox DefaultPermissionMask_Upload;
    protected CheckBox DefaultPermissionMask_Download;
    protected CheckBox DefaultPermissionMask_Delete;
    protected CheckBox DefaultPermissionMask_Rename;
    protected CheckBox DefaultPermissionMask_Append;
    protected CheckBox DefaultPermissionMask_ShowFilesAndFolders;
    protected CheckBox DefaultPermissionMask_ShowReadOnlyFiles;
    protected CheckBox DefaultPermissionMask_ShowHiddenFiles;
    protected CheckBox DefaultPermissionMask_DeleteFolder;
    protected CheckBox DefaultPermissionMask_CreateFolder;
    /// <summary>
    /// Same layout as the default mask, backed by the single UploadPermissionMask setting.
    /// </summary>
    protected CheckBox UploadPermissionMask_Upload;
    protected CheckBox UploadPermissionMask_Download;
    protected CheckBox UploadPermissionMask_Delete;
    protected CheckBox UploadPermissionMask_Rename;
    protected CheckBox UploadPermissionMask_Append;
    protected CheckBox UploadPermissionMask_ShowFilesAndFolders;
    protected CheckBox UploadPermissionMask_ShowReadOnlyFiles;
    protected CheckBox UploadPermissionMask_ShowHiddenFiles;
    protected CheckBox UploadPermissionMask_DeleteFolder;
    protected CheckBox UploadPermissionMask_CreateFolder;
    protected Label lblExpirydays;
    protected TextBox Expirydays;
    protected Label lblExpirydays2;
    protected Label lblTempUserNameLength;
    protected TextBox TempUserNameLength;
    protected Label lblTempUserNameLength2;
    protected Button btnSaveSecurityPolicy;
    protected PlaceHolder phSecurityPolicy;
    protected CheckBox SetFromFieldWithEmail;
    protected Label lblSetFromFieldWithEmail;
    protected CheckBox LockFromField;
    protected Label lblLockFromField;
    protected Label lblAttributes;
    protected TextBox Attributes;
    protected Label lblSearchFilter;
    protected TextBox SearchFilter;
    protected Label lblSenderEmailDisplayAttribute;
    protected TextBox SenderEmailDisplayAttribute;
    protected Label lblScope;
    protected DropDownList Scope;
    protected Button btnSaveLDAP;
    protected PlaceHolder phLDAP;
    protected Image imgContentHelp;
    protected Repeater rptrHelp;
    protected Image imgHelpBottom;
    #endregion

    #region Private Member Variables
    /// <summary>
    /// A new helper is created for each page instance, so every request starts from freshly read
    /// configuration; SaveSettings persists whatever was changed on it during that request.
    /// </summary>
    private ConfigurationHelper _configHelper = new ConfigurationHelper();
    /// <summary>
    /// Path of the help XML, set from the helper in Page_Load and resolved with ResolveUrl and then
    /// MapPath before loading.
    /// </summary>
    private string _helpXml = string.Empty;
    private string _requiredFieldsXml = string.Empty;
    /// <summary>
    /// Every setting from GetSettings; FindChildControls matches control IDs against these keys and
    /// ShowKeysWithoutHelp lists the keys that lack help.
    /// </summary>
    private List<IAppSetting> _keys;
    #endregion private Member Variables

    #region Private Methods
    /// <summary>
    /// Copies stored values into the direct children of one panel; nested controls are not visited.
    /// A control with no matching setting, or whose setting has an empty key or value, keeps its
    /// current state.
    /// </summary>
    private void LoadSettings(Control parentControl)
    {
        IAppSetting setting = null;
        foreach (Control control in parentControl.Controls)
        {
            if (control.ID != null)
            {
                // Any of the ten mask check boxes resolves to the shared mask setting, so the
                // whole mask is applied once per box; repeating it gives the same result.
                if (control.ID.IndexOf("DefaultPermissionMask") > -1)
                {
                    setting = _configHelper.GetSetting("DefaultPermissionMask");
                }
                else if (control.ID.IndexOf("UploadPermissionMask") > -1)
                {
                    setting = _configHelper.GetSetting("UploadPermissionMask");
                }
                else
                {
                    setting = _configHelper.GetSetting(control.ID);
                }

                // A radio button with no setting of its own falls back to the setting named by its
                // group.
                if (setting == null && control is RadioButton && !string.IsNullOrEmpty(((RadioButton)control).GroupName))
                {
                    setting = _configHelper.GetSetting(((RadioButton)control).GroupName);
                }

                if (setting != null && !string.IsNullOrEmpty(setting.Value) && !string.IsNullOrEmpty(setting.Key))
                {
                    if (control.ID.IndexOf("DefaultPermissionMask") > -1)
                    {
                        // The stored mask needs at least eleven characters or indexing throws.
                        // Example: "xxx-x-x-xx-" checks Upload, Download, Append and Rename,
                        // clears Delete, skips index 5, checks CreateFolder, clears DeleteFolder,
                        // checks ShowFilesAndFolders and ShowHiddenFiles, and clears
                        // ShowReadOnlyFiles.
                        var perms = setting.Value.ToCharArray();
                        DefaultPermissionMask_Upload.Checked = (perms[0].ToString() == "x");
                        DefaultPermissionMask_Download.Checked = (perms[1].ToString() == "x");
                        DefaultPermissionMask_Append.Checked = (perms[2].ToString() == "x");
                        DefaultPermissionMask_Delete.Checked = (perms[3].ToString() == "x");
                        DefaultPermissionMask_Rename.Checked = (perms[4].ToString() == "x");
                        DefaultPermissionMask_CreateFolder.Checked = (perms[6].ToString() == "x");
                        DefaultPermissionMask_DeleteFolder.Checked = (perms[7].ToString() == "x");
                        DefaultPermissionMask_ShowFilesAndFolders.Checked = (perms[8].ToString() == "x");
                        DefaultPermissionMask_ShowHiddenFiles.Checked = (perms[9].ToString() == "x");
                        DefaultPermissionMask_ShowReadOnlyFiles.Checked = (perms[10].ToString() == "x");
                    }
                    else if (control.ID.IndexOf("UploadPermissionMask") > -1)
                    {
                        var perms = setting.Value.ToCharArray();
                        UploadPermissionMask_Upload.Checked = (perms[0].ToString() == "x");
                        UploadPermissionMask_Download.Checked = (perms[1].ToString() == "x");
                        UploadPermissionMask_Append.Checked = (perms[2].ToString() == "x");
                        UploadPermissionMask_Delete.Checked = (perms[3].ToString() == "x");
                        UploadPermissionMask_Rename.Checked = (perms[4].ToString() == "x");
                        UploadPermissionMask_CreateFolder.Checked = (perms[6].ToString() == "x");
                        UploadPermissionMask_DeleteFolder.Checked = (perms[7].ToString() == "x");
                        UploadPermissionMask_ShowFilesAndFolders.Checked = (perms[8].ToString() == "x");
                        UploadPermissionMask_ShowHiddenFiles.Checked = (perms[9].ToString() == "x");
                        UploadPermissionMask_ShowReadOnlyFiles.Checked = (perms[10].ToString() == "x");
                    }
                    else if (control.ID.IndexOf("RemoveImageLogoAttachment") > -1)
                    {
                        ((CheckBox)control).Checked = !Convert.ToBoolean(setting.Value);
                    }
                    else
                    {
                        // Reached for every control except the masks and
                        // RemoveImageLogoAttachment. That check box is stored inverted: a stored
                        // "True" shows it unchecked, and SaveSettings writes the negation back.
                        if (control is DropDownList)
                        {
                            ((DropDownList)control).ClearSelection();
                            // ClearSelection runs first so only the item whose value equals the
                            // stored text ends up selected; if no item matches, none is marked
                            // selected.
                            foreach (ListItem li in ((DropDownList)control).Items)
                            {
                                if (li.Value == setting.Value)
                                {
                                    li.Selected = true;
                                    break;
                                }
                            }
                        }                        
                        else if (control is TextBox)
                        {
                            ((TextBox)control).Text = "";
                            // The SMTP domain and user name are stored apart but shown joined.
                            // SMTPDomain "CORP" with SendUserName "mailer" displays as
                            // CORP\mailer, and SaveSettings splits the text again.
                            if (control.ID.IndexOf("SendUserName") > -1)
                            {
                                var domain = _configHelper.GetSetting("SMTPDomain").Value;
                                if (!String.IsNullOrWhiteSpace(domain))
                                {
                                    ((TextBox)control).Text = domain + "\\";
                                }
                            }

                            ((TextBox)control).Text += setting.Value;                            
                        }
                        else if (control is RadioButton)
                        {
                        }
                        else if (control is RadioButtonList)
                        {
                            // Values are compared as booleans first, so "true" matches "True".
                            // When either side is not a boolean, Convert throws and the catch
                            // falls back to exact string equality.
                            foreach (ListItem li in ((RadioButtonList)control).Items)
                            {
                                try
                                {
                                    if (Convert.ToBoolean(li.Value) == Convert.ToBoolean(setting.Value))
                                    {
                                        li.Selected = true;
                                        break;
                                    }
                                }
                                catch
                                {
                                    if (li.Value == setting.Value)
                                    {
                                        li.Selected = true;
                                        break;
                                    }                                    
                                }
                            }
                        }
                        else if (control is CheckBox)
                        {
                            ((CheckBox)control).Checked = Convert.ToBoolean(setting.Value);
                        }
                    }
                }
            }
        }

        // Registered after the values are set, because its read-only rules depend on the current
        // selections of SMTPAuthenticate, LogLevel, EmailBehavior and SetFromFieldWithEmail.
        SetJavascriptAttributes();

    }

    /// <summary>
    /// Walks the whole control tree depth first. For each non-Label control whose ID equals a
    /// setting key it appends a jQuery focus and blur handler pair; labels are skipped for
    /// matching, but their children are still searched. script is passed by ref so every recursion
    /// level appends to one string.
    /// </summary>
    private void FindChildControls(ControlCollection parent, ref string script)
    {
        foreach (Control c in parent)
        {
            if ((!(c is Label)) && (!string.IsNullOrEmpty(c.ID)))
            {
                foreach (IAppSetting setting in _keys)
                {
                    if (c.ID == setting.Key)
                    {
                        // ClientID is used because the rendered element id can differ from the
                        // server ID inside naming containers; the key is passed to the client-side
                        // ShowHelp and HideHelp functions.
                        script += "$('#" + c.ClientID + "').focus(function() { ShowHelp('" + setting.Key + "'); }).blur(function() { HideHelp('" + setting.Key + "');});";
                    }
                }
            }

            FindChildControls(c.Controls, ref script);
        }
    }


    /// <summary>
    /// Writes one panel's direct child controls into the helper's settings. It then applies the
    /// SMTP user and destination-domain rules, persists everything with a single SaveSettings call,
    /// and queues the confirmation and read-only scripts.
    /// </summary>
    private void SaveSettings(Control parentControl)
    {
        IAppSetting setting = null;
        IAppSetting useLogFilesSetting = null;
        string val = string.Empty;
        foreach (Control control in parentControl.Controls)
        {
            if (!string.IsNullOrEmpty(control.ID))
            {
                // The ID lookup runs first and the mask checks below override it, so any mask
                // check box resolves to its shared setting.
                setting = _configHelper.GetSetting(control.ID);

                if (control.ID.IndexOf("DefaultPermissionMask") > -1)
                {
                    setting = _configHelper.GetSetting("DefaultPermissionMask");
                }

                if (control.ID.IndexOf("UploadPermissionMask") > -1)
                {
                    setting = _configHelper.GetSetting("UploadPermissionMask");
                }

                if (setting == null && control is RadioButton && !string.IsNullOrEmpty(((RadioButton)control).GroupName))
                {
                    setting = _configHelper.GetSetting(((RadioButton)control).GroupName);
                }

                // Unlike loading, an empty stored value does not stop a save; only a missing
                // setting or an empty key does.
                if (setting != null && !string.IsNullOrEmpty(setting.Key))
                {
                    if (setting.Key == "DefaultPermissionMask")
                    {
                        // Builds the mask in the same positions LoadSettings reads, always writing
                        // '-' at index 5. Example: with only Upload and ShowFilesAndFolders
                        // checked the result is "x-------x--".
                        val = DefaultPermissionMask_Upload.Checked ? "x" : "-";
                        val += DefaultPermissionMask_Download.Checked ? "x" : "-";
                        val += DefaultPermissionMask_Append.Checked ? "x" : "-";
                        val += DefaultPermissionMask_Delete.Checked ? "x" : "-";
                        val += DefaultPermissionMask_Rename.Checked ? "x" : "-";
                        val += "-";
                        val += DefaultPermissionMask_CreateFolder.Checked ? "x" : "-";
                        val += DefaultPermissionMask_DeleteFolder.Checked ? "x" : "-";
                        val += DefaultPermissionMask_ShowFilesAndFolders.Checked ? "x" : "-";
                        val += DefaultPermissionMask_ShowHiddenFiles.Checked ? "x" : "-";
                        val += DefaultPermissionMask_ShowReadOnlyFiles.Checked ? "x" : "-";
                        setting.Value = val;
                    }
                    else if (setting.Key == "UploadPermissionMask")
                    {
                        val = UploadPermissionMask_Upload.Checked ? "x" : "-";
                        val += UploadPermissionMask_Download.Checked ? "x" : "-";
                        val += UploadPermissionMask_Append.Checked ? "x" : "-";
                        val += UploadPermissionMask_Delete.Checked ? "x" : "-";
                        val += UploadPermissionMask_Rename.Checked ? "x" : "-";
                        val += "-";
                        val += UploadPermissionMask_CreateFolder.Checked ? "x" : "-";
                        val += UploadPermissionMask_DeleteFolder.Checked ? "x" : "-";
                        val += UploadPermissionMask_ShowFilesAndFolders.Checked ? "x" : "-";
                        val += UploadPermissionMask_ShowHiddenFiles.Checked ? "x" : "-";
                        val += UploadPermissionMask_ShowReadOnlyFiles.Checked ? "x" : "-";
                        setting.Value = val;
                    }
                    else if (setting.Key == "RemoveImageLogoAttachment")
                    {
                        // Stored as the negation of the box, matching the inverted read in
                        // LoadSettings.
                        setting.Value = (!((CheckBox)control).Checked).ToString();
                    }
                    else if (control is RadioButton)
                    {
                        // When both radio buttons resolve to one group setting, each writes its
                        // own Checked value, and the button later in the Controls collection
                        // writes last.
                        setting.Value = ((RadioButton)control).Checked.ToString();
                        
                    }

                    else if (control is TextBox)
                    {
                        // A password box is saved only when something was typed, so submitting it
                        // blank keeps the stored password. Non-empty text is stored as Base64 of
                        // its UTF-8 bytes: "abc" becomes "YWJj".
                        if (((control.ID == "EFTAdminPassword") || (control.ID == "SendPassword") || (control.ID == "DomainAdminPass")))
                        {
                            if (((TextBox)control).Text != "")
                            {
                                byte[] base64edBytes = System.Text.Encoding.UTF8.GetBytes(((TextBox)control).Text);
                                setting.Value = Convert.ToBase64String(base64edBytes);
                            }
                        }
                        else
                        {
                            setting.Value = ((TextBox)control).Text;
                        }
                    }
                    else if (control is CheckBox)
                    {
                        setting.Value = ((CheckBox)control).Checked.ToString();
                    }
                    else if (control is DropDownList)
                    {
                        setting.Value = ((DropDownList)control).SelectedValue;
                        if (setting.Key == "LogLevel")
                        {
                            // UseLogFiles is derived rather than shown. It becomes true whenever
                            // any LogLevel item other than the first is selected, and requires the
                            // UseLogFiles setting to exist.
                            useLogFilesSetting = _configHelper.GetSetting("UseLogFiles");
                            useLogFilesSetting.Value = (LogLevel.SelectedIndex > 0).ToString();
                        }
                    }
                    else if (control is RadioButtonList)
                    {
                        setting.Value = ((RadioButtonList)control).SelectedValue;
                    }
                }
            }
        }
        // This runs after every panel's save, not only General. The text is split on '/' or '\',
        // the first part becomes SMTPDomain and the last part SendUserName: "CORP\mailer" stores
        // CORP and mailer, "a\b\c" stores a and c, and "mailer" clears SMTPDomain and leaves
        // SendUserName untouched here.
        String SMTPUserName = SendUserName.Text;
        String[] SendUserNameParts = SMTPUserName.Split(new Char[] { '/', '\\' });
        if(SendUserNameParts.Length > 1)
        {
            _configHelper.GetSetting("SMTPDomain").Value = SendUserNameParts[0];
            _configHelper.GetSetting("SendUserName").Value = SendUserNameParts[SendUserNameParts.Length-1];
        }
        else
        {
            _configHelper.GetSetting("SMTPDomain").Value = "";
        }

        // An empty box or a lone "*" turns filtering off and resets the lists to a whitelist of
        // "*" and an empty blacklist.
        if(String.IsNullOrEmpty(DestinationDomainBox.Text) || DestinationDomainBox.Text == "*")
        {
            setting = _configHelper.GetSetting("EnableEmailFiltering");
            setting.Value = false.ToString();
            setting = _configHelper.GetSetting("WhiteListDestinationDomain");
            setting.Value = "*";
            setting = _configHelper.GetSetting("BlackListDestinationDomain");
            setting.Value = "";
        } else
        {
            // When domains are given, filtering is turned on. The chosen list gets the box text
            // and the other is set to "*"; if neither radio button is checked, only
            // EnableEmailFiltering changes.
            setting = _configHelper.GetSetting("EnableEmailFiltering");
            setting.Value = true.ToString();

            if (RadioBlackList.Checked)
            {
                setting = _configHelper.GetSetting("WhiteListDestinationDomain");
                setting.Value = "*";
                setting = _configHelper.GetSetting("BlackListDestinationDomain");
                setting.Value = DestinationDomainBox.Text;
            }
            else if (RadioWhiteList.Checked)
            {
                setting = _configHelper.GetSetting("WhiteListDestinationDomain");
                setting.Value = DestinationDomainBox.Text;
                setting = _configHelper.GetSetting("BlackListDestinationDomain");
                setting.Value = "*";
            }

        }

        // A single persist call, made after every derived setting above has been assigned.
        _configHelper.SaveSettings();

        // Shows the jqmAlert dialog once the document is ready and hides it again after 2000 ms.
        string jqmAlertScript = "$('#jqmAlert').jqmShow();\n";
        jqmAlertScript += "\t setTimeout(\"$('#jqmAlert').jqmHide()\", 2000);\n";
        jqmAlertScript = "$(document).ready(function(){\n" + jqmAlertScript + "});\n";
        ClientScript.RegisterStartupScript(this.Page.GetType(), "saved", jqmAlertScript, true);

        SetJavascriptAttributes();
    }


    /// <summary>
    /// Builds a document-ready script that makes dependent inputs read-only or disabled to match
    /// the current selections. The onchange and onclick handlers wired in Page_Load handle later
    /// changes on the client. The script is registered under the key "init", so only the first
    /// registration in a request is emitted.
    /// </summary>
    private void SetJavascriptAttributes()
    {
        string script = string.Empty;
        // An SMTPAuthenticate value of "0" makes the send user name and password read-only;
        // read-only inputs are still posted.
        if (SMTPAuthenticate.SelectedValue == "0")
        {
            script += "\t$('#" + SendUserName.ClientID + "').attr('readonly', true).addClass('readOnly');\n";
            script += "\t$('#" + SendUserName.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + SendPassword.ClientID + "').attr('readonly', true).addClass('readOnly');\n";            
            script += "\t$('#" + SendPassword.ClientID + "').addClass('readOnly');\n";
        }

        // A LogLevel value of "0" makes the log path and its label read-only.
        if (LogLevel.SelectedValue == "0")
        {
            script += "\t$('#" + LogPath.ClientID + "').attr('readonly', true).addClass('readOnly');\n";  
            script += "\t$('#" + LogPath.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblLogPath.ClientID + "').addClass('readOnly');\n";

        }
        // PasswordEmailOffset stays editable only for EmailBehavior values 2, 3 and 4.
        if ((EmailBehavior.SelectedValue != "2") && (EmailBehavior.SelectedValue != "3") && (EmailBehavior.SelectedValue != "4"))
        {
            script += "\t$('#" + PasswordEmailOffset.ClientID + "').attr('readonly', true).addClass('readOnly');\n";
            script += "\t$('#" + PasswordEmailOffset.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblPasswordEmailOffset.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblPasswordEmailOffset2.ClientID + "').addClass('readOnly');\n";
        }
        // The LDAP fields are disabled rather than made read-only. Page_Load sets
        // SubmitDisabledControls so their values are still posted and SaveSettings reads them.
        if (!SetFromFieldWithEmail.Checked)
        {
            script += "\t$('#" + LockFromField.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblLockFromField.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + lblAttributes.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + Attributes.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblSearchFilter.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + SearchFilter.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblSenderEmailDisplayAttribute.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + SenderEmailDisplayAttribute.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
            script += "\t$('#" + lblScope.ClientID + "').addClass('readOnly');\n";
            script += "\t$('#" + Scope.ClientID + "').attr('disabled', true).addClass('readOnly');\n";
        }
        script = "$(document).ready(function(){\n" + script + "});\n";
        ClientScript.RegisterStartupScript(this.Page.GetType(), "init", script, true);
    }

    /// <summary>
    /// The repeater is bound only on the first request and rebuilt from view state on postbacks.
    /// The focus and blur script is rebuilt on every request, because startup scripts are not kept
    /// across requests.
    /// </summary>
    private void LoadHelp()
    {
        if (!Page.IsPostBack)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops XmlDocument from fetching external DTDs or entities while
            // loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(MapPath(ResolveUrl(_helpXml)));
            // Each /configItems/item element becomes one repeater row, rendered by
            // rptrHelp_ItemDataBound.
            rptrHelp.DataSource = xmlDoc.SelectNodes("/configItems/item");
            rptrHelp.DataBind();
        }
        string script = string.Empty;
        FindChildControls(Controls, ref script);
        script = "$(document).ready(function(){\n" + script + "});\n";
        ClientScript.RegisterStartupScript(this.Page.GetType(), "help", script, true);
    }

    /// <summary>
    /// Triggered by any nohelp query parameter. Lists the setting keys that have no item element in
    /// the help XML and shows them in a jqModal window added to the page.
    /// </summary>
    private void ShowKeysWithoutHelp()
    {
        StringBuilder sb = new StringBuilder();

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(MapPath(ResolveUrl(_helpXml)));
        sb.Append("<ul>");
        sb.Append("<li style=\"list-style-type:none;padding:0;margin-left:-20px;\"><h2>The following keys do not have help entries:</h2></li>");
        XmlNodeList nodes = xmlDoc.SelectNodes("/configItems/item");
        bool keyFound = false;
        // Nested scan over keys and help items; keyFound is reset after each key so a match does
        // not carry over to the next one. Every item needs a key attribute, or reading it throws.
        foreach (IAppSetting key in _keys)
        {
            foreach (XmlNode node in nodes)
            {
                if (key.Key == node.Attributes["key"].Value)
                {
                    keyFound = true;
                    break;
                }
            }

            if (!keyFound)
            {
                sb.Append("<li>" + key.Key + "</li>");
            }

            keyFound = false;
        }
        sb.Append("</ul>");

        HtmlGenericControl div = new HtmlGenericControl("div");
        div.Attributes.Add("class", "jqmWindow exWindow");
        div.Attributes.Add("id", "exWindow");
        div.InnerHtml = sb.ToString();

        this.Controls.Add(div);
        // The tick count makes the script key unique, so this registration is not dropped as a
        // duplicate.
        this.Page.ClientScript.RegisterStartupScript(((Page)System.Web.HttpContext.Current.Handler).GetType(), "exWindow" + DateTime.Now.Ticks.ToString(), "$(document).ready(function() { $('#exWindow').jqm().jqmShow(); });", true);
    }

    /// <summary>
    /// Creates a validator and callout for each /requiredFields/field entry. It runs on every
    /// request, postbacks included, because dynamically added controls must be added again each
    /// time to exist during validation.
    /// </summary>
    private void LoadRequiredFields()
    {
        string key = string.Empty;
        string validationGroup = string.Empty;
        string errorMessage = string.Empty;

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(MapPath(ResolveUrl(_requiredFieldsXml)));
        Control parent = null;
        XmlNodeList nodes = xmlDoc.SelectNodes("/requiredFields/field");
        foreach (XmlNode node in nodes)
        {
            key = node.Attributes["key"].Value;
            validationGroup = node.Attributes["validationGroup"].Value;
            errorMessage = node.InnerText;
            // The group attribute is matched case-insensitively and rewritten to a fixed casing.
            // An unknown group leaves parent as it was for the previous entry, or null for the
            // first one.
            switch (validationGroup.ToLower())
            {
                case "general":
                    parent = phGeneral;
                    validationGroup = "General";
                    break;

                case "advanced":
                    parent = phAdvanced;
                    validationGroup = "Advanced";
                    break;

                case "securitypolicy":
                    parent = phSecurityPolicy;
                    validationGroup = "SecurityPolicy";
                    break;

                case "ldap":
                    parent = phLDAP;
                    validationGroup = "LDAP";
                    break;
            }

            AddRequiredField(parent, key, errorMessage, validationGroup);
        }
    }

    /// <summary>
    /// key must be the ID of an input reachable from parent's naming container, since
    /// ControlToValidate is resolved from there. IDs are "rfv" and "vce" plus the key, so a key
    /// listed twice gives duplicate IDs. Display None hides the inline text so the callout shows
    /// the message instead.
    /// </summary>
    private void AddRequiredField(Control parent, string key, string msg, string validationGroup)
    {
        RequiredFieldValidator rfv = new RequiredFieldValidator();
        rfv.ID = "rfv" + key;
        rfv.ControlToValidate = key;
        rfv.ErrorMessage = msg;
        rfv.Display = ValidatorDisplay.None;
        rfv.ValidationGroup = validationGroup;
        rfv.SetFocusOnError = true;

        AjaxControlToolkit.ValidatorCalloutExtender vce = new AjaxControlToolkit.ValidatorCalloutExtender();
        vce.ID = "vce" + key;
        vce.TargetControlID = rfv.ID;
        vce.CssClass = "validationExtender";
        vce.WarningIconImageUrl = "~/assets/images/warning.gif";
        vce.CloseImageUrl = "~/assets/images/close.gif";
        vce.Width = Unit.Pixel(300);

        parent.Controls.Add(rfv);
        parent.Controls.Add(vce);
    }
    #endregion


    #region Events


    /// <summary>
    /// Settings and XML paths are read before LoadHelp, which needs _keys to match control IDs.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        _helpXml = _configHelper.HelpXml;
        _requiredFieldsXml = _configHelper.RequiredFieldsXml;
        // The cast requires GetSettings to return a List<IAppSetting> instance.
        _keys = (List<IAppSetting>)_configHelper.GetSettings();
        LoadHelp();
        if (Request.QueryString["nohelp"] != null)
        {
            ShowKeysWithoutHelp();
        }

        // First request only: General is the panel filled at start, and the attributes added here
        // are kept in view state for postbacks.
        if (!Page.IsPostBack)
        {
            LoadSettings(phGeneral);

            // The General save runs client validation first and opens the modal only when the page
            // is valid; the other save buttons open it unconditionally.
            btnSaveGeneral.Attributes.Add("onclick", "Page_ClientValidate();if(Page_IsValid){ShowModal();}");
            btnSaveAdvanced.Attributes.Add("onclick", "ShowModal();");
            btnSaveSecurityPolicy.Attributes.Add("onclick", "ShowModal();");
            btnSaveLDAP.Attributes.Add("onclick", "ShowModal();");

            // Each client handler receives the ClientIDs of the fields it toggles, matching the
            // rules SetJavascriptAttributes applies when the page is rendered.
            SMTPAuthenticate.Attributes.Add("onchange", "SMTPAuthenticate_OnChange(this, '#" + SendUserName.ClientID + "', '#" + lblSendUserName.ClientID + "', '#" + SendPassword.ClientID + "', '#" + lblSendPassword.ClientID + "');");
            LogLevel.Attributes.Add("onchange", "LogLevel_OnChange(this, '#" + LogPath.ClientID + "', '#" + lblLogPath.ClientID + "', 0);");
            EmailBehavior.Attributes.Add("onchange", "EmailBehavior_OnChange(this, '#" + PasswordEmailOffset.ClientID + "', '#" + lblPasswordEmailOffset.ClientID + "', '#" + lblPasswordEmailOffset2.ClientID + "');");
            SetFromFieldWithEmail.Attributes.Add("onclick", "SetFromFieldWithEmail_OnClick(this, '#" + LockFromField.ClientID + "', '#" + Attributes.ClientID + "', '#" + SearchFilter.ClientID + "', '#" + SenderEmailDisplayAttribute.ClientID + "', '#" + Scope.ClientID + "', '#" + lblLockFromField.ClientID + "', '#" + lblAttributes.ClientID + "', '#" + lblSearchFilter.ClientID + "', '#" + lblSenderEmailDisplayAttribute.ClientID + "', '#" + lblScope.ClientID + "');");
        }
        LoadRequiredFields();

        // Makes the form re-enable script-disabled inputs before submitting, so their values reach
        // SaveSettings.
        this.Form.SubmitDisabledControls = true;
    }


    /// <summary>
    /// Hides every panel, then shows the chosen one and refills it from stored configuration,
    /// replacing any unsaved edits; an unrecognised argument leaves all four hidden.
    /// </summary>
    protected void navButton_Command(Object sender, CommandEventArgs e)
    {
        phGeneral.Visible = false;
        phAdvanced.Visible = false;
        phSecurityPolicy.Visible = false;
        phLDAP.Visible = false;
        switch (e.CommandArgument.ToString().ToLower())
        {
            case "general":
                LoadSettings(phGeneral);
                phGeneral.Visible = true;
                break;

            case "advanced":
                LoadSettings(phAdvanced);
                phAdvanced.Visible = true;
                break;

            case "securitypolicy":
                LoadSettings(phSecurityPolicy);
                phSecurityPolicy.Visible = true;
                break;

            case "ldap":
                LoadSettings(phLDAP);
                phLDAP.Visible = true;
                break;
        }
    }

    /// <summary>
    /// Saves only the panel named by the argument; an unrecognised argument saves nothing and
    /// queues no scripts.
    /// </summary>
    protected void saveButton_Command(Object sender, CommandEventArgs e)
    {
        switch (e.CommandArgument.ToString().ToLower())
        {
            case "general":
                SaveSettings(phGeneral);
                break;

            case "advanced":
                SaveSettings(phAdvanced);
                break;

            case "securitypolicy":
                SaveSettings(phSecurityPolicy);
                break;

            case "ldap":
                SaveSettings(phLDAP);
                break;
        }
    }

    /// <summary>
    /// Header and footer rows are skipped. Each data row becomes a hidden div with id help_ plus
    /// the item's key, holding the item's inner text; an item keyed SMTPServer gets the id
    /// help_SMTPServer.
    /// </summary>
    protected void rptrHelp_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
        if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
        {
            var node = (XmlElement)e.Item.DataItem;
            var literal = (Literal)e.Item.FindControl("litHelp");
            literal.Text = "<div id=\"help_" + node.GetAttribute("key") + "\" class=\"helpItem\" style=\"display:none\">";
            literal.Text += node.InnerText;
            literal.Text += "</div>";
        }
    }


    #endregion

}
