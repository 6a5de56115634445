namespace CaldaVel.EFTAdhoc.Common
{
    using CaldaVel.EFTAdhoc.Services;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// EFT Adhoc Configuration parameters organized by functionality
    /// </summary>
    public struct Configuration
    {
        /// <summary>
        /// Validate configuration in web.config
        /// </summary>
        /// <param name="errorMessage">Error message encountered while validating</param>
        /// <returns>true if there is no error detected</returns>
        public static bool ValidateConfiguration(out List<string> errorMessage)
        {
            // All failures are collected rather than stopping at the first one, so the caller sees
            // every problem at once.
            errorMessage = new List<string>();

            if (string.IsNullOrEmpty(EFTServerRemoteAdministration.Server))
            {
                errorMessage.Add("The EFTServerRemoteAdministration.Server setting cannot be null or empty.");
            }

            if (EFTServerRemoteAdministration.Port == 0)
            {
                errorMessage.Add("The EFTServerRemoteAdministration.Port setting cannot be 0.");
            }

            if (string.IsNullOrEmpty(EFTServerRemoteAdministration.AdminUsername))
            {
                errorMessage.Add("The EFTServerRemoteAdministration.AdminUsername setting cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(EFTServerRemoteAdministration.AdminPassword))
            {
                errorMessage.Add("The EFTServerRemoteAdministration.AdminPassword setting cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(Adhoc.FileServerHostURL))
            {
                errorMessage.Add("The Adhoc.FileServerHostURL setting cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(Adhoc.SiteName))
            {
                errorMessage.Add("The Adhoc.SiteName setting cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(Adhoc.SettingsLevel))
            {
                errorMessage.Add("The Adhoc.SettingsLevel setting cannot be null or empty.");
            }
            if (string.IsNullOrEmpty(Adhoc.SystemEmail))
            {
                errorMessage.Add("The Adhoc.SystemEmail setting cannot be null or empty.");
            }
            else
            {
                if (!GlobalFunction.IsEmail(Adhoc.SystemEmail))
                {
                    errorMessage.Add("The Adhoc.SystemEmail setting is not a valid email address.");
                }
            }

            if (string.IsNullOrEmpty(MailContent.URLPattern))
            {
                errorMessage.Add("The MailContent.URLPattern setting cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(SMTP.Server))
            {
                errorMessage.Add("The SMTP.Server setting cannot be null or empty.");
            }

            if (SMTP.Port == 0)
            {
                errorMessage.Add("The SMTP.Port setting cannot be 0.");
            }
            // -1 means no expiry, and 0 or more is a day count. Anything below -1 is rejected.
            if (Adhoc.Expirydays < -1)
            {
                errorMessage.Add("The Adhoc.Expirydays setting cannot be less than -1.");
            }

            if (Adhoc.TempUserNameLength < 10)
            {
                errorMessage.Add("The Adhoc.TempUserNameLength setting cannot be less than 10.");
            }

            // Validation has a side effect: a missing log folder is created here. A failure to
            // create it becomes an error message rather than an exception.
            if (Adhoc.UseLogFiles)
            {
                if (!string.IsNullOrEmpty(Adhoc.LogPath))
                {
                    if (!System.IO.Directory.Exists(Adhoc.LogPath))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(Adhoc.LogPath);
                        }
                        catch (Exception ex)
                        {
                            errorMessage.Add(string.Format("The Adhoc.LogPath cannot be created in {0}. Exception.Message {1}", Adhoc.LogPath, ex.Message));
                        }
                    }
                }
                else
                {
                    errorMessage.Add("The Adhoc.LogPath cannot be null or empty when Adhoc.UseLogFiles is true.");
                }
            }

            // Only null is rejected, so an empty whitelist or blacklist string passes.
            if (Adhoc.EnableEmailFiltering)
            {
                if (Adhoc.WhiteListDestinationDomain == null)
                {
                    errorMessage.Add("The Adhoc.WhiteListDestinationDomain setting cannot be null when Adhoc.EnableEmailFiltering is true.");
                }
                if (Adhoc.BlackListDestinationDomain == null)
                {
                    errorMessage.Add("The Adhoc.BlackListDestinationDomain setting cannot be null when Adhoc.EnableEmailFiltering is true.");
                }
            }

            if (!MailContent.RemoveImageLogoAttachment && string.IsNullOrEmpty(MailContent.ImageLogoFileName))
            {
                errorMessage.Add("The MailContent.ImageLogoFileName setting cannot be null or empty when MailContent.RemoveImageLogoAttachment is false.");
            }


            // BasicDigest needs a user name and password. NTLMChallenge below also needs a domain.
            if (SMTP.AuthenticateMethod == SMTPAuthenticateTypes.BasicDigest)
            {
                if (string.IsNullOrEmpty(SMTP.SendUserName))
                {
                    errorMessage.Add("The SMTP.SendUserName setting cannot be null or empty. when SMTP.AuthenticateMethod is BasicDigest");
                }

                if (string.IsNullOrEmpty(SMTP.SendPassword))
                {
                    errorMessage.Add("The SMTP.SendPassword setting cannot be null or empty. when SMTP.AuthenticateMethod is BasicDigest");
                }
            }

            if (SMTP.AuthenticateMethod == SMTPAuthenticateTypes.NTLMChallenge)
            {
                if (string.IsNullOrEmpty(SMTP.SendUserName))
                {
                    errorMessage.Add("The SMTP.SendUserName setting cannot be null or empty. when SMTP.AuthenticateMethod is NTLMChallenge");
                }

                if (string.IsNullOrEmpty(SMTP.SendPassword))
                {
                    errorMessage.Add("The SMTP.SendPassword setting cannot be null or empty. when SMTP.AuthenticateMethod is NTLMChallenge");
                }

                if (string.IsNullOrEmpty(SMTP.Domain))
                {
                    errorMessage.Add("The SMTP.Domain setting cannot be null or empty. when SMTP.AuthenticateMethod is NTLMChallenge");
                }
            }

            // Active Directory
            if (ActiveDirectoryExtensions.SetFromFieldWithEmail)
            {
                if (ActiveDirectoryExtensions.ConnectionSettingEnabled)
                {
                    if (string.IsNullOrEmpty(ActiveDirectoryExtensions.ConnectionSetting.Path))
                    {
                        errorMessage.Add("The ActiveDirectoryExtensions.ConnectionSetting.Path setting cannot be null or empty");
                    }
                    if (string.IsNullOrEmpty(ActiveDirectoryExtensions.ConnectionSetting.AuthenticationMethod))
                    {
                        errorMessage.Add("The ActiveDirectoryExtensions.ConnectionSetting.AuthenticationMethod setting cannot be null or empty");
                    }
                }

                if (string.IsNullOrEmpty(ActiveDirectoryExtensions.QuerySetting.Attributes))
                {
                    errorMessage.Add("The ActiveDirectoryExtensions.ConnectionSetting.Attributes setting cannot be null or empty");
                }

                if (string.IsNullOrEmpty(ActiveDirectoryExtensions.QuerySetting.Scope))
                {
                    errorMessage.Add("The ActiveDirectoryExtensions.ConnectionSetting.Scope setting cannot be null or empty");
                }
            }

  

            // Try to connect to EFT Server
            EFTAdhoc.TryConnect(ref errorMessage);

            if (errorMessage.Count > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parse String to EFT PermissionMask format
        /// EFT Permission Mask is 11 char in length. Allowed character is 0 and 1 only
        /// For ease of configuration (coming from filesystems backgrounds) we allow "-" to represent 
        /// 0 (denied) and "X" to represent 1 (enabled). Mix "X" and "-" can be used.
        /// </summary>
        /// <param name="s">PermmissionMask string to be parsed</param>
        /// <param name="result">Result PermissionMask</param>
        /// <returns>true if success</returns>
        public static bool TryParsePermissionMask(string s, out string result)
        {
            //The following is the datatype and valid values for permission flags:
            //CR: 0 or 1
            //DE: 0 or 1 
            //DL: 0 or 1
            //FR: 0 or 1 
            //RA: 0 or 1
            //RE: 0 or 1
            //RF: 0 or 1
            //RO: 0 or 1
            //RP: 0 or 1
            //RR: 0 or 1
            //WR: 0 or 1


            result = "00000000000";

            // result is set to all zeros before validation, so a false return always leaves
            // "00000000000". A null s throws here.
            if (11 != s.Length)
            {
                // Invalid length
                return false;
            }

            // Every character must be x, X, -, 0 or 1, and any other character rejects the whole
            // mask.
            foreach (char c in s)
            {
                switch (c)
                {
                    case 'x':
                    case 'X':
                    case '-':
                    case '0':
                    case '1':
                        continue;
                    default:
                        return false;
                }
            }

            // X and - may be mixed with 0 and 1. For example, "-XXXXXXXXXX" becomes "01111111111"
            // and "1-x0000000X" becomes "10100000001".
            s = s.Replace('x', '1');
            s = s.Replace('X', '1');
            result = s.Replace('-', '0');
            return true;            
        }

        /// <summary>
        /// EFT Adhoc Active Directory configuration
        /// </summary>
        public struct ActiveDirectoryExtensions
        {
            /// <summary>
            /// Use AD to set FromField EmailAddress
            /// </summary>
            public static bool SetFromFieldWithEmail;

            /// <summary>
            /// Validate email addresses in AD
            /// </summary>
            public static bool ValidateEmailAddressesFromAD;

            /// <summary>
            /// Active Directory Connection specific setting
            /// </summary>
            public static bool ConnectionSettingEnabled;

            /// <summary>
            ///  Active Directory Connection specific setting
            /// </summary>
            public struct ConnectionSetting {
                /// <summary>
                /// Active Directory Server Path
                /// </summary>
                public static string Path;

                /// <summary>
                /// Authentication method, choose
                /// 1. None 
                /// 2. Secure
                /// 3. Encryption
                /// 4. SecureSocketsLayer
                /// 5. ReadonlyServer
                /// 6. FastBind
                /// 7. Signing
                /// 8. Sealing
                /// 9. Delegation
                /// 10. ServerBind
                /// </summary>
                public static string AuthenticationMethod;

                /// <summary>
                /// Domain Admin user name
                /// e.g. Administrator
                /// /// </summary>
                public static string DomainAdminUser;

                /// <summary>
                /// Domain Admin password
                /// /// </summary>
                public static string DomainAdminPass;                
            }

            /// <summary>
            /// Active Directory query setting
            /// </summary>
            public struct QuerySetting {
                /// <summary>
                /// Attributes to convert to FromField 
                /// e.g. displayname,mail
                /// </summary>
                public static string Attributes;

                /// <summary>
                /// Search field filter 
                /// e.g. objectClass=user
                /// </summary>
                public static string SearchFilter;

                /// <summary>
                /// Search display name
                /// e.g. mail
                /// </summary>
                public static string SenderEmailDisplayAttribute;

                /// <summary>
                /// Search scope.
                /// Valid value: base (1), onelevel (2), sub (3), subtree (3)
                /// e.g. subtree
                /// </summary>
                public static string Scope;                
            }
        }

        /// <summary>
        /// EFT Adhoc core configuration
        /// </summary>
        public struct Adhoc
        {
            /// <summary>
            /// Name of the site to be used by Adhoc at EFT Server
            /// This should be a site that has been created for AdHoc usage
            /// default is '_AdHoc_'
            /// e.g. _AdHoc_
            /// </summary>
            public static string SiteName;

            /// <summary>
            /// Settings Level to be used as a template
            /// default is '_AdHoc_'
            /// e.g. _AdHoc_
            /// </summary>
            public static string SettingsLevel;

            /// <summary>
            /// Expiry duration
            /// Default this is 30 days 
            /// -1 for forever
            /// Other value in days e.g. 15
            /// e.g. 30
            /// </summary>
            public static short Expirydays;

            /// <summary>
            /// Username length
            /// Default is 12
            /// </summary>
            public static short TempUserNameLength;

            /// <summary>
            /// Temporary File Upload location
            /// Folder must have enough space and be readable and writeable by the IUSR_%ComputerName% IIS user
            /// default is C:\EFTAdhoc\Temp\
            /// Folder  C:\EFTAdhoc\Temp\ will be created if it does not exists
            /// </summary>
            [Obsolete ("Now SAT put Files directly into EFT Server without going through IIS")]
            public static string TempFolder;            

            /// <summary>
            /// UseLogfiles
            /// Enable log output 
            /// </summary>
            public static bool UseLogFiles;

            /// <summary>
            /// Logfile Path.
            /// Folder must have enough space and be readable and writeable by the IUSR_%ComputerName% IIS user
            /// default is C:\EFTAdhoc\Logs
            /// Folder  C:\EFTAdhoc\Temp\ will be created if it does not exists
            /// </summary>
            public static string LogPath;

            /// <summary>
            /// LogLevel to be logged to LogPath folder
            /// choose between Debug, Info, or Error.
            /// </summary>            
            public static LogLevelTypes LogLevel;

            /// <summary>
            /// FileServerURL. This IIS we will use toects Files From remote clients
            /// E.g. http://www.contoso.com/EFTAdhoc
            /// </summary>
            public static string FileServerHostURL;

            /// <summary>
            /// EmailFiltering. Enable or disable email filtering
            /// </summary>
            public static bool EnableEmailFiltering;

            /// <summary>
            /// White List Destination email domains
            /// e.g. contoso.com, subsiadary.contoso.com
            /// </summary>
            public static string WhiteListDestinationDomain;

            /// <summary>
            /// Black List Destination email domains
            /// e.g Yahoo.com,*gmail.com
            /// </summary>
            public static string BlackListDestinationDomain;

            /// <summary>
            /// Email behavior 
            /// Choose:
            /// UsernamePassworDefaultBehavior, or
            /// SingleClickAuthDefaultBehavior
            /// </summary>
            public static EmailBehaviorTypes EmailBehavior;

            /// <summary>
            /// Password Email Offset
            /// 0 or larger
            /// Password will be emailed earlier than Username by the amount of this offset.
            /// </summary>
            public static int PasswordEmailOffset;

            /// <summary>
            /// Bounced email to SystemEmail
            /// </summary>
            public static string SystemEmail;

            /// <summary>
            /// Notification email for when exceeding ip lock-out
            /// </summary>
            public static string AdminsitratorEmail;
            
            /// <summary>
            /// Default Permission Mask.
            /// This default permission mask is used when user does not select any permission masks.
            /// E.g. 00000000001
            /// You can use X and - for ease of configuration for example -XXXXXXXXXX
            /// </summary>
            public static string DefaultPermissionMask;

            /// <summary>
            /// Upload Permission Mask
            /// This permission mask is used when user sends FILE.
            /// </summary>
            public static string UploadPermissionMask;

            /// <summary>
            /// EFT Adhoc Permission Group Operator Type to use (p)
            /// This value will be used when more than 1 permission group is used by the user.
            /// The Default is Replace
            /// Control how the selected permission masks are combine in … see ade-3
            /// 0 and will cause the flags to be ANDed together.  
            /// 1 or will cause the flags to be ORed together.   
            /// 2 replace will cause an override to the flags.   
            /// the last part overrides all the previous was specified. 
            /// Other values will cause a bad args and be ignored.
            /// </summary>
            public static CaldaVel.EFTServices.PermissionOperatorTypes PermissionOperator;
            
            /// <summary>
            ///  If this flag is true, user cannot change the From: field 
            /// </summary>
            public static bool LockFromField;

            /// <summary>
            /// Use Smart Email TextBoxes for Recipient 
            /// </summary>
            public static bool UseSmartEmailTextBoxes;

            /// <summary>
            /// List of users that will have smart email box. 
            /// This is for testing and limited release purpose.
            /// If left blank, it means to everyone
            /// </summary>
            public static string SmartEmailUsersSites;

            /// <summary>
            /// Cache duration of EFT Sites and User in minutes.
            /// Page that need this information will read from cache 
            /// instead of querying EFT server everytime. This will 
            /// reduce requests to EFT Server.
            ///
            /// This is the duration of cache validity.
            /// </summary>
            public static int CacheDurationnEFTUsersMins;
        }

        /// <summary>
        /// EFT Server configuration
        /// </summary>
        public struct EFTServerRemoteAdministration
        {
            /// <summary>
            /// EFT Server Remote Administration Server
            /// IP Address or FQDN
            /// e.g. 127.0.0.1 or eftserver.contoso.com
            /// </summary>
            public static string Server;

            /// <summary>
            /// EFT Server Remote Administration Port
            /// e.g. 1100
            /// </summary>
            public static int Port;

            /// <summary>
            /// EFT Server Remote Administration UserName
            /// e.g. radmin
            /// </summary>
            public static string AdminUsername;

            /// <summary>
            /// EFT Server Remote Administration Password
            /// e.g. !p@ssw0rd$
            /// </summary>
            public static string AdminPassword;

            /// <summary>
            /// Use instead of username password of the user should the EFTAdhoc website is responsible to login.
            /// Instead of Username and Password
            /// There could be couple of options for Impersonation
            /// The first option is to specify use of authenticated user.
            /// (This is the user that authenticated against EFT Server)
            /// The second option is to specify use of anonymous process user as the impersonation user.
            /// And the final option is to specify a sending user’s account to impersonate against.
            /// NOTE: This feature is OBSOLETE            
            /// </summary>
            public static bool UseImpersonation;
        }

        /// <summary>
        /// Email Content Templates
        /// </summary>
        public struct MailContent
        {
            /// <summary>
            /// Email Tempalte Format
            /// Choose Rich text or Plain Text
            /// </summary>
            public static EmailTemplateTypes EmailTemplateFormat;

            /// <summary>
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Rich" (RTF) when UsernamePasswordTemplate is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Rich" (RTF) when SingleClickAuthMessageTemplate is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Rich" (RTF) when UsernameMessageTemplate is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Rich" (RTF) when PasswordMessageTemplate is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Rich" (RTF) when UploadNotificationTemplate is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Rich" (RTF) when ErrorReportTemplate is used
            /// </summary>
            public static string UsernamePasswordTemplate;
            /// <summary>
            /// Each Rich template has a TextPlain counterpart below, and EmailTemplateFormat
            /// selects between the two sets.
            /// </summary>
            public static string SingleClickAuthMessageTemplate;
            public static string UsernameMessageTemplate;
            public static string PasswordMessageTemplate;
            public static string UploadNotificationTemplate;
            public static string ErrorReportTemplate;

            /// <summary>
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Plain" (TXT)  when UsernamePasswordTemplateTextPlain is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Plain" (TXT)  when SingleClickAuthMessageTemplateTextPlain is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Plain" (TXT)  when UsernameMessageTemplateTextPlain is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Plain" (TXT)  when PasswordMessageTemplateTextPlain is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Plain" (TXT)  when UploadNotificationTemplateTextPlain is used
            /// This is the full UTF-8 Email template when EmailTemplateFormat = "Plain" (TXT)  when ErrorReportTemplateTextPlain is used
            /// </summary>
            public static string UsernamePasswordTemplateTextPlain;
            public static string SingleClickAuthMessageTemplateTextPlain;
            public static string UsernameMessageTemplateTextPlain;
            public static string PasswordMessageTemplateTextPlain;
            public static string UploadNotificationTemplateTextPlain;
            public static string ErrorReportTemplateTextPlain;

            /// <summary>
            /// Image File Name to be used in the email
            /// Upload an Image
            /// This is for the image to be included in the email.
            /// </summary>
            public static string ImageLogoFileName;

            /// <summary>
            /// Image Logo Path
            /// </summary>
            public static string ImageLogoPath;

            /// <summary>
            /// Enable setting below to remove image logo attachment
            /// You might want to remove image attachment so not to raise
            /// email server’s spam score
            /// </summary>
            public static bool RemoveImageLogoAttachment;

            /// <summary>
            /// URL Pattern
            /// This parameter is used in SingleClickAuth.
            /// Pattern is explained below.
            /// <SFTP_URL><SiteName/Username/BCS_TOKEN>/<UPLOADPATH>
            /// SFTP_URL is in a form of xxxxxxx.xxx.xxx/xxxxx should be a full URL to get to the page
            /// Site_Name/Username/BCS_TOKEN BCS_Token(SiteName_Username_BCSToken)
            /// This order must remain Token_UPLOADPATH
            /// </summary>
            public static string URLPattern;
        }

        /// <summary>
        /// SMTP Configuration
        /// </summary>
        public struct SMTP
        {
            /// <summary>
            /// SMTP Server
            /// IP Address or FQDN
            /// e.g. 127.0.0.1 or smtp.contoso.com
            /// </summary>
            public static string Server;

            /// <summary>
            /// SMTP Server Port
            /// e.g. 25
            /// </summary>
            public static int Port;

            /// <summary>
            /// SMTP AuthenticateMethod
            /// For this demonstration, we will use Basic Digest.
            /// Other supported methodology are Using Basic Authentication and NTLM Auth.
            /// Should you needs to configure these options, please refers to references section
            /// </summary>
            public static SMTPAuthenticateTypes AuthenticateMethod;

            /// <summary>
            /// Sending Estimated Expiry Time Email Account User Name
            /// This is user name of the sending account, that will be used to authenticate towards SMTP server
            /// </summary>
            public static string SendUserName;

            /// <summary>
            /// Sending Estimated Expiry Time Email Account Password
            /// This is password of the sending account, that will be used to authenticate towards SMTP server
            /// </summary>
            public static string SendPassword;

            /// <summary>
            /// Domain Name
            /// This is domain name of the active directory. Only used when NTLMChallenge AuthenticateMethod is used.
            /// This is also the domain name to add username with once EnableADExtensions is true.
            /// </summary>
            public static string Domain;
        }
    }
}
