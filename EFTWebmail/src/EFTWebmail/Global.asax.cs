/*
 * Fills a shared static Configuration from application settings when the application starts,
 * validates it, and keeps any problems in application state. If problems were found,
 * Application_BeginRequest sends each request whose URL has no "admin" to the configuration error
 * page, so admin pages stay reachable. Registration is started at startup and its state is saved
 * at shutdown, both under the application lock. Start and end each write a verbose log entry
 * holding the runtime's private shutdown message and stack, which are read by reflection.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.Profile;
using CaldaVel.SAT.Configuration;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using CaldaVel.EFTAdhoc.ActiveDirectory;

namespace EFTWebmail
{
    public class Global : System.Web.HttpApplication
    {

        /// <summary>
        /// Casts the current request's profile to DefaultProfile; if the configured profile is of
        /// another type, the getter throws InvalidCastException.
        /// </summary>
        protected DefaultProfile Profile
        {
            get { return (DefaultProfile)Context.Profile; }
        }

        private void Application_Start(object sender, System.EventArgs e)
        {
            // Must run first: ValidateConfiguration, the SetFromFieldWithEmail check and the log
            // folder settings below all read the static fields it fills. It also sets
            // Registration.DataFile before Registration.Initiate is called.
            LoadConfiguration();

            System.Collections.Generic.List<string> Messages;
            // Problems come back as texts in Messages rather than as exceptions; the list may get
            // one more entry below, and then decides whether pages are served normally.
            Configuration.ValidateConfiguration(out Messages);

            // The directory query settings are checked only when the From field is filled from the
            // directory; a failed load adds one message and blocks non-admin pages like any other
            // configuration error.
            if (Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail)
            {
                adUser adSenderUser = new adUser();
                if (!adSenderUser.LoadConfiguration())
                {
                    Messages.Add(" Path, SearchFilter, Attributes or SenderEmailDisplayAttribute of the ActiveConfiguration section is missing or is Empty");
                }
            }
            
            // The "Error" entry is exactly what Application_BeginRequest tests; with an empty list
            // nothing is stored and requests go through normally.
            if (Messages.Count > 0)
            {
                Application.Add("Error", Messages);
            }

            if ((Registration.RegistrationType != Registration.RegType.Enterprise_GOA))
            {// no need for registration to read limits for enterprise GOA edition!

                // Initiate runs while application state is locked, so other code that takes the
                // same lock waits until it finishes.
                Application.Lock();

                Registration.Initiate();

                Application.UnLock();
            }

            // The log folder is created before the startup entry is written below; CreateDirectory
            // also makes any missing parent folders. With UseLogFiles false the folder is not
            // touched.
            if (Configuration.Adhoc.UseLogFiles)
            {
                if (!System.IO.Directory.Exists(Configuration.Adhoc.LogPath))
                {
                    System.IO.Directory.CreateDirectory(Configuration.Adhoc.LogPath);
                }
            }

            //now log that the app has started
            System.Web.HttpRuntime runtime = typeof(System.Web.HttpRuntime).GetField("_theRuntime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Web.HttpRuntime;

            string LogString;
            // The runtime comes from HttpRuntime's private static _theRuntime field; if that field
            // is not found, the ?. gives null and only this short line is logged instead of the
            // shutdown details.
            if (runtime == null)
                LogString = "Could not get HttpRuntime, but application_start is happening.\n";
            else
            {
                // InvokeMember with GetField reads the private instance fields _shutDownMessage
                // and _shutDownStack as objects, which are cast to string and joined into one
                // multi-line entry.
                string shutDownMessage = (string)runtime.GetType().InvokeMember("_shutDownMessage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField, null, runtime, null);
                string shutDownStack = (string)runtime.GetType().InvokeMember("_shutDownStack", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField, null, runtime, null);

                // Build log string
                LogString = String.Format("\nApplication_Start() has been called\n_shutDownMessage={0}\r\n\r\n_shutDownStack={1}\n", shutDownMessage, shutDownStack);
            }

            GlobalFunction.Log(LogString, LogLevelTypes.Verbose);
        }

        private void Application_End(object sender, System.EventArgs e)
        {
            //check if there are registered limits that were not uploaded yet
            Application.Lock();

            // Saved under the application lock, like Initiate at startup, but here for every
            // registration type, Enterprise_GOA included.
            Registration.SaveState();

            Application.UnLock();

            System.Web.HttpRuntime runtime = typeof(System.Web.HttpRuntime).GetField("_theRuntime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Web.HttpRuntime;

            string LogString;
            // Same reflection lookup as in Application_Start; the entry differs only in naming
            // Application_End, so start and end can be paired in the log.
            if (runtime == null)
                LogString = "Could not get HttpRuntime, but application_end is happening.\n";
            else
            {
                string shutDownMessage = (string)runtime.GetType().InvokeMember("_shutDownMessage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField, null, runtime, null);
                string shutDownStack = (string)runtime.GetType().InvokeMember("_shutDownStack", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField, null, runtime, null);

                // Build log string
                LogString = String.Format("\nApplication_End() has been called\n_shutDownMessage={0}\r\n\r\n_shutDownStack={1}\n", shutDownMessage, shutDownStack);
            }

            GlobalFunction.Log(LogString, LogLevelTypes.Verbose);
        }

        private void Application_Error(object sender, System.EventArgs e)
        {

        }

        private void Session_Start(object sender, System.EventArgs e)
        {

        }

        private void Application_BeginRequest(object sender, System.EventArgs e)
        {
            //Always make sure that adhoc is configured properly
            if (!HttpContext.Current.Request.Url.ToString().ToLower().Contains("admin"))
            {
                // Reached only when the lowercased full URL, query string included, has no
                // "admin", so "/Admin/Setup.aspx" or "?x=ADMIN" both skip the check.
                if ((Application["Error"] != null))
                {
                    // Server.Transfer with preserveForm true runs the error page inside this same
                    // request, keeping form and query values, and stops the original page; the
                    // browser's address does not change.
                    Server.Transfer("~/ConfigurationError.aspx", true);
                }
            }
        }

        private void Session_End(object sender, System.EventArgs e)
        {

        }

        private void LoadConfiguration()
        {
            ConfigurationHelper MyConfigHelper = new ConfigurationHelper();
            // Shared scratch value for the short-coded enum settings below; each use fills it
            // through TryParse before reading it.
            short sTmp = 0;
            // Load all section

            //General -> EFT Server Remote Administration

            Configuration.EFTServerRemoteAdministration.Server = MyConfigHelper.GetSetting("EFTServerIPAddress").Value;
            // Parses straight into the static field; on failure, such as "" or "21a", the port is
            // set to 0.
            if (!int.TryParse(MyConfigHelper.GetSetting("EFTServerPort").Value, out Configuration.EFTServerRemoteAdministration.Port))
            {
                Configuration.EFTServerRemoteAdministration.Port = 0;
            }
            // Impersonation is switched on whatever the settings say; no setting controls it.
            Configuration.EFTServerRemoteAdministration.UseImpersonation = true;
            Configuration.EFTServerRemoteAdministration.AdminUsername = MyConfigHelper.GetSetting("EFTAdminUsername").Value;
            Configuration.EFTServerRemoteAdministration.AdminPassword = MyConfigHelper.GetSetting("EFTAdminPassword").Value;

            // Adhoc

            Configuration.Adhoc.SiteName = MyConfigHelper.GetSetting("EFTSite").Value;
            Configuration.Adhoc.SettingsLevel = MyConfigHelper.GetSetting("SettingsLevel").Value;

            // Expirydays is a short, so "30" gives 30, while "abc" or "40000" (above 32767) falls
            // back to -1.
            if (!short.TryParse(MyConfigHelper.GetSetting("Expirydays").Value, out Configuration.Adhoc.Expirydays))
            {
                Configuration.Adhoc.Expirydays = -1;
            }

            // The mask is kept only if TryParsePermissionMask accepts it; an empty setting and a
            // rejected one get the same built-in default, so both branches must change together.
            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("DefaultPermissionMask").Value)))
            {
                if (!Configuration.TryParsePermissionMask(MyConfigHelper.GetSetting("DefaultPermissionMask").Value, out Configuration.Adhoc.DefaultPermissionMask))
                {
                    Configuration.Adhoc.DefaultPermissionMask = "01000000100";
                }
            }
            else
            {
                Configuration.Adhoc.DefaultPermissionMask = "01000000100";
            }

            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("UploadPermissionMask").Value)))
            {
                // Same pattern as the default mask, with a separate built-in default for uploads.
                if (!Configuration.TryParsePermissionMask(MyConfigHelper.GetSetting("UploadPermissionMask").Value, out Configuration.Adhoc.UploadPermissionMask))
                {
                    Configuration.Adhoc.UploadPermissionMask = "11100000100";
                }
            }
            else
            {
                Configuration.Adhoc.UploadPermissionMask = "11100000100";
            }


            if (!string.IsNullOrEmpty(MyConfigHelper.GetSetting("PermissionOperator").Value))
            {
                // Enum.IsDefined with a string matches member names exactly, case included, so
                // "AND" is accepted while "and" or a number such as "1" falls back to AND; the
                // check also keeps Enum.Parse from throwing.
                if (Enum.IsDefined(typeof(CaldaVel.EFTServices.PermissionOperatorTypes), MyConfigHelper.GetSetting("PermissionOperator").Value))
                {
                    Configuration.Adhoc.PermissionOperator = (CaldaVel.EFTServices.PermissionOperatorTypes)Enum.Parse(typeof(CaldaVel.EFTServices.PermissionOperatorTypes), MyConfigHelper.GetSetting("PermissionOperator").Value);
                }
                else
                {
                    Configuration.Adhoc.PermissionOperator = CaldaVel.EFTServices.PermissionOperatorTypes.AND;
                }
            }
            else
            {
                Configuration.Adhoc.PermissionOperator = CaldaVel.EFTServices.PermissionOperatorTypes.AND;
            }

            // Falls back to 10 when the text is missing, not a number, or outside the short range.
            if (!short.TryParse(MyConfigHelper.GetSetting("TempUserNameLength").Value, out Configuration.Adhoc.TempUserNameLength))
            {
                Configuration.Adhoc.TempUserNameLength = 10;
            }

            // Unlike the other switches, log files default to on; only a value bool.TryParse
            // accepts ("false" in any case, surrounding spaces allowed) turns them off.
            if (!bool.TryParse(MyConfigHelper.GetSetting("UseLogFiles").Value, out Configuration.Adhoc.UseLogFiles))
            {
                Configuration.Adhoc.UseLogFiles = true;
            }

            Configuration.Adhoc.LogPath = MyConfigHelper.GetSetting("LogPath").Value;

            // The number is cast to the enum without checking that it names a defined member, so
            // an unlisted number is stored as it is; only text that is not a short selects
            // Verbose.
            if (short.TryParse(MyConfigHelper.GetSetting("LogLevel").Value, out sTmp))
            {
                Configuration.Adhoc.LogLevel = (CaldaVel.EFTAdhoc.Common.LogLevelTypes)sTmp;
            }
            else
            {
                Configuration.Adhoc.LogLevel = CaldaVel.EFTAdhoc.Common.LogLevelTypes.Verbose;
            }

            // An empty setting leaves the field's earlier value unchanged; otherwise the URL is
            // made to end in "/", e.g. "files" becomes "files/" while "files/" stays as it is.
            if (!String.IsNullOrEmpty(MyConfigHelper.GetSetting("FileServerHostURL").Value))
            {
                Configuration.Adhoc.FileServerHostURL = MyConfigHelper.GetSetting("FileServerHostURL").Value;
                if (!Configuration.Adhoc.FileServerHostURL.EndsWith("/"))
                {
                    Configuration.Adhoc.FileServerHostURL = Configuration.Adhoc.FileServerHostURL + "/";
                }
            }

            //Email Filteing
            if (!bool.TryParse(MyConfigHelper.GetSetting("EnableEmailFiltering").Value, out Configuration.Adhoc.EnableEmailFiltering))
            {
                Configuration.Adhoc.EnableEmailFiltering = false;
            }

            // Missing domain lists become "" rather than null, and the same holds for the system
            // and administrator addresses below.
            if (!String.IsNullOrEmpty(MyConfigHelper.GetSetting("WhiteListDestinationDomain").Value))
            {
                Configuration.Adhoc.WhiteListDestinationDomain = MyConfigHelper.GetSetting("WhiteListDestinationDomain").Value;
            }
            else
            {
                Configuration.Adhoc.WhiteListDestinationDomain = "";
            }

            if (!String.IsNullOrEmpty(MyConfigHelper.GetSetting("BlackListDestinationDomain").Value))
            {
                Configuration.Adhoc.BlackListDestinationDomain = MyConfigHelper.GetSetting("BlackListDestinationDomain").Value;
            }
            else
            {
                Configuration.Adhoc.BlackListDestinationDomain = "";
            }


            // Same numeric cast as LogLevel, reusing sTmp; text that is not a short selects
            // Default.
            if (short.TryParse(MyConfigHelper.GetSetting("EmailBehavior").Value, out sTmp))
            {
                Configuration.Adhoc.EmailBehavior = (CaldaVel.EFTAdhoc.Common.EmailBehaviorTypes)sTmp;
            }
            else
            {
                Configuration.Adhoc.EmailBehavior = CaldaVel.EFTAdhoc.Common.EmailBehaviorTypes.Default;
            }

            // Falls back to 0; as an int it also accepts negative values such as "-5".
            if (!int.TryParse(MyConfigHelper.GetSetting("PasswordEmailOffset").Value, out Configuration.Adhoc.PasswordEmailOffset))
            {
                Configuration.Adhoc.PasswordEmailOffset = 0;
            }

            if (!string.IsNullOrEmpty(MyConfigHelper.GetSetting("SystemEmail").Value))
            {
                Configuration.Adhoc.SystemEmail = MyConfigHelper.GetSetting("SystemEmail").Value;
            }
            else
            {
                Configuration.Adhoc.SystemEmail = "";
            }

            if (!string.IsNullOrEmpty(MyConfigHelper.GetSetting("AdministratorEmail").Value))
            {
                Configuration.Adhoc.AdminsitratorEmail = MyConfigHelper.GetSetting("AdministratorEmail").Value;
            }
            else
            {
                Configuration.Adhoc.AdminsitratorEmail = "";
            }

            //Mail Content

            Configuration.MailContent.URLPattern = MyConfigHelper.GetSetting("URLPattern").Value;

            // Numeric format code, cast like LogLevel; text that does not parse selects the
            // automatic template format.
            if (short.TryParse(MyConfigHelper.GetSetting("EmailTemplateFormat").Value, out sTmp))
            {
                Configuration.MailContent.EmailTemplateFormat = (CaldaVel.EFTAdhoc.Common.EmailTemplateTypes)sTmp;
            }
            else
            {
                Configuration.MailContent.EmailTemplateFormat = CaldaVel.EFTAdhoc.Common.EmailTemplateTypes.EmailTemplateFormatAuto;
            }

            // Each template path is the site's Templates folder, the platform separator and the
            // configured file name, e.g. <site>\Templates and welcome.htm give
            // <site>\Templates\welcome.htm. The name is not checked, so an empty setting gives the
            // folder path ending in a separator.
            Configuration.MailContent.UsernamePasswordTemplate = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("UsernamePasswordTemplate").Value;
            Configuration.MailContent.SingleClickAuthMessageTemplate = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("SingleClickAuthMessageTemplate").Value;
            Configuration.MailContent.UsernameMessageTemplate = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("UsernameMessageTemplate").Value;
            Configuration.MailContent.PasswordMessageTemplate = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("PasswordMessageTemplate").Value;
            Configuration.MailContent.UploadNotificationTemplate = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("UploadNotificationTemplate").Value;
            Configuration.MailContent.ErrorReportTemplate = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("ErrorReportTemplate").Value;

            // The plain-text variants are built the same way, one for each HTML template above,
            // each from its own setting.
            Configuration.MailContent.UsernamePasswordTemplateTextPlain = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("UsernamePasswordTemplateTextPlain").Value;
            Configuration.MailContent.SingleClickAuthMessageTemplateTextPlain = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("SingleClickAuthMessageTemplateTextPlain").Value;
            Configuration.MailContent.UsernameMessageTemplateTextPlain = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("UsernameMessageTemplateTextPlain").Value;
            Configuration.MailContent.PasswordMessageTemplateTextPlain = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("PasswordMessageTemplateTextPlain").Value;
            Configuration.MailContent.UploadNotificationTemplateTextPlain = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("UploadNotificationTemplateTextPlain").Value;
            Configuration.MailContent.ErrorReportTemplateTextPlain = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("ErrorReportTemplateTextPlain").Value;

            // Must be parsed before the logo name, because an empty logo name below overrides this
            // value with true.
            if (!bool.TryParse(MyConfigHelper.GetSetting("RemoveImageLogoAttachment").Value, out Configuration.MailContent.RemoveImageLogoAttachment))
            {
                Configuration.MailContent.RemoveImageLogoAttachment = false;
            }

            // Filename is filename without path; if it is missing, the logo attachment is removed
            if (!string.IsNullOrEmpty(MyConfigHelper.GetSetting("ImageLogoFileName").Value))
            {
                // Only a bare file name is configured; it is joined to the Templates folder like
                // the mail templates.
                Configuration.MailContent.ImageLogoFileName = HttpContext.Current.Server.MapPath("~/Templates") + System.IO.Path.DirectorySeparatorChar + MyConfigHelper.GetSetting("ImageLogoFileName").Value;
            }
            else
            {
                Configuration.MailContent.ImageLogoFileName = "";
                // Forcing true here replaces whatever RemoveImageLogoAttachment was parsed to
                // above.
                Configuration.MailContent.RemoveImageLogoAttachment = true;
            }

            // An empty setting leaves ImageLogoPath at its earlier value, unlike most settings
            // here, which are reset to a default.
            if (!string.IsNullOrEmpty(MyConfigHelper.GetSetting("ImageLogoPath").Value))
            {
                Configuration.MailContent.ImageLogoPath = MyConfigHelper.GetSetting("ImageLogoPath").Value;
            }

            //Email Notification -> SMTP Server
            Configuration.SMTP.Server = MyConfigHelper.GetSetting("SMTPServer").Value;
            Configuration.SMTP.Domain = MyConfigHelper.GetSetting("SMTPDomain").Value;

            // A missing or non-numeric SMTPServerPort leaves Port at 0.
            if (!int.TryParse(MyConfigHelper.GetSetting("SMTPServerPort").Value, out Configuration.SMTP.Port))
            {
                Configuration.SMTP.Port = 0;
            }

            // Numeric authentication code, cast like LogLevel; anything that does not parse
            // selects Anonymous.
            if (short.TryParse(MyConfigHelper.GetSetting("SMTPAuthenticate").Value, out sTmp))
            {
                Configuration.SMTP.AuthenticateMethod = (CaldaVel.EFTAdhoc.Common.SMTPAuthenticateTypes)sTmp;
            }
            else
            {
                Configuration.SMTP.AuthenticateMethod = CaldaVel.EFTAdhoc.Common.SMTPAuthenticateTypes.Anonymous;
            }

            Configuration.SMTP.SendUserName = MyConfigHelper.GetSetting("SendUserName").Value;
            Configuration.SMTP.SendPassword = MyConfigHelper.GetSetting("SendPassword").Value;

            // SmartEmailTextBoxes
            if (!bool.TryParse(MyConfigHelper.GetSetting("UseSmartEmailTextBoxes").Value, out Configuration.Adhoc.UseSmartEmailTextBoxes))
            {
                Configuration.Adhoc.UseSmartEmailTextBoxes = false;
            }

            //Cache Email user info
            if (!int.TryParse(MyConfigHelper.GetSetting("CacheDurationnEFTUsersMins").Value, out Configuration.Adhoc.CacheDurationnEFTUsersMins))
            {
                // A missing or non-numeric cache duration gives 0 minutes.
                Configuration.Adhoc.CacheDurationnEFTUsersMins = 0;
            }

            //Sites to allow SmartEmailTextBoxes
            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("SmartEmailUsersSites").Value)))
            {
                // HtmlDecode turns entity-encoded text back into characters, e.g. "&lt;" into "<";
                // an empty setting becomes "*".
                Configuration.Adhoc.SmartEmailUsersSites = System.Web.HttpUtility.HtmlDecode(MyConfigHelper.GetSetting("SmartEmailUsersSites").Value);
            }
            else
            {
                Configuration.Adhoc.SmartEmailUsersSites = "*";
            }

            // AD connection configuration
            if (!bool.TryParse(MyConfigHelper.GetSetting("ConnectionSettingEnabled").Value, out Configuration.ActiveDirectoryExtensions.ConnectionSettingEnabled))
            {
                // This and the other directory switches below default to false when the setting is
                // missing or does not parse.
                Configuration.ActiveDirectoryExtensions.ConnectionSettingEnabled = false;
            }

            //Lock From field for AD
            if (!bool.TryParse(MyConfigHelper.GetSetting("LockFromField").Value, out Configuration.Adhoc.LockFromField))
            {
                Configuration.Adhoc.LockFromField = false;
            }

            // Setfrom data with email from ActiveDirectory
            if (!bool.TryParse(MyConfigHelper.GetSetting("SetFromFieldWithEmail").Value, out Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail))
            {
                // Read here and used by Application_Start, which checks the directory query
                // settings through adUser only when this is true.
                Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail = false;
            }

            // Validate Email address with AD
            if (!bool.TryParse(MyConfigHelper.GetSetting("ValidateEmailAddressesFromAD").Value, out Configuration.ActiveDirectoryExtensions.ValidateEmailAddressesFromAD))
            {
                Configuration.ActiveDirectoryExtensions.ValidateEmailAddressesFromAD = false;
            }

            // Path
            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("Path").Value)))
            {
                // Path, SearchFilter, Attributes and Scope are entity-decoded like
                // SmartEmailUsersSites, so an encoded "&amp;" in a filter is stored as "&"; each
                // becomes "" when empty.
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.Path = System.Web.HttpUtility.HtmlDecode(MyConfigHelper.GetSetting("Path").Value);
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.Path = "";
            }

            // SearchFilter
            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("SearchFilter").Value)))
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.SearchFilter = System.Web.HttpUtility.HtmlDecode(MyConfigHelper.GetSetting("SearchFilter").Value);
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.SearchFilter = "";
            }

            // Attributes
            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("Attributes").Value)))
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.Attributes = System.Web.HttpUtility.HtmlDecode(MyConfigHelper.GetSetting("Attributes").Value);
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.Attributes = "";
            }

            // Scope
            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("Scope").Value)))
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.Scope = System.Web.HttpUtility.HtmlDecode(MyConfigHelper.GetSetting("Scope").Value);
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.Scope = "";
            }


            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("AuthenticationMethod").Value)))
            {
                // The authentication method and the domain admin credentials are stored as they
                // come, without HTML decoding, and become "" when empty.
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.AuthenticationMethod =
                    MyConfigHelper.GetSetting("AuthenticationMethod").Value;
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.AuthenticationMethod = "";
            }

            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("DomainAdminUser").Value)))
            {
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.DomainAdminUser =
                    MyConfigHelper.GetSetting("DomainAdminUser").Value;
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.DomainAdminUser = "";
            }

            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("DomainAdminPass").Value)))
            {
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.DomainAdminPass =
                    MyConfigHelper.GetSetting("DomainAdminPass").Value;
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.ConnectionSetting.DomainAdminPass = "";
            }

            if ((!string.IsNullOrEmpty(MyConfigHelper.GetSetting("SenderEmailDisplayAttribute").Value)))
            {
                // SenderEmailDisplayAttribute is one of the values the startup message names when
                // adUser fails to load its configuration.
                Configuration.ActiveDirectoryExtensions.QuerySetting.SenderEmailDisplayAttribute =
                    MyConfigHelper.GetSetting("SenderEmailDisplayAttribute").Value;
            }
            else
            {
                Configuration.ActiveDirectoryExtensions.QuerySetting.SenderEmailDisplayAttribute = "";
            }

            // Set last, yet still before Registration.Initiate, because Application_Start calls
            // this method before anything else; the path comes from Server.MapPath.
            Registration.DataFile = Server.MapPath("temp/data.dll");
        }
    }
}
