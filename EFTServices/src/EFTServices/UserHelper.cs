/*
 * Static entry points that build User objects for a site, load them or save them. GetDetail loads
 * one user completely, and GetAllUsers takes the names from Site and loads only the sections
 * requested. The UpdateDetail overloads turn plain bools into EFTAdvBool values and pass them down
 * to the last overload. That overload fills a fresh, unloaded User and calls Save, which creates
 * the user when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CaldaVel.EFTServices {
    public static class UserHelper {
        


        /// <summary>
        /// Exceptions from Load, such as "User not found", reach the caller.
        /// </summary>
        public static User GetDetail(String SiteName, String UserName) {
            Trace.TraceInformation("START-> GetDetail() ");
            Trace.Indent();

            User user = new User(SiteName,UserName);
            user.Load();
            
            Trace.Unindent();
            Trace.TraceInformation("END-> GetDetail() ");

            return user; 
        }

        /// <summary>
        /// Each user opens its own connections for each requested section; with both flags false,
        /// the Users carry only their site and user names.
        /// </summary>
        public static List<User> GetAllUsers(String SiteName, bool RetriveGeneralSettings, bool RetreveConnectionSettings) {
            List<User> users = new List<User>();
            Site site = new Site(SiteName);
            List<String> names = site.GetAllUserNames(); 
            
            foreach(String username in names){
                User user = new User(SiteName,username);
                if( RetriveGeneralSettings ) user.LoadGeneralSettings();
                if(RetreveConnectionSettings) user.LoadConnectionSettings();
                users.Add(user);
            }
            return users;
        }

        /// <summary>
        /// Passes Active as true and empty custom fields, which SaveGeneralSettings skips, so
        /// existing custom values on the server are kept.
        /// </summary>
        public static void UpdateActiveUserDetail(String SiteName, String UserName, String Description, bool HasHomeFolder, String HomeFolder, bool IsHomeFolderRoot, bool CanExpire, String ExpirationDate, String Password, String FullName, String Email, bool EnableHTTP, bool EnableHTTPS, bool EnableFTP, bool EnableWTC, bool EnableFTPS, bool EnableSFTP, bool ValidHomeFolder) {
            UpdateDetail(SiteName, true, UserName, Description, HasHomeFolder, HomeFolder, IsHomeFolderRoot, CanExpire, ExpirationDate, Password, FullName, Email, EnableHTTP, EnableHTTPS, EnableFTP, EnableWTC, EnableFTPS, EnableSFTP, ValidHomeFolder, "", "", "");
        }

        /// <summary>
        /// Passes a null Active, so the account's enabled flag is saved as inherited, and null
        /// custom fields, which are also skipped.
        /// </summary>
        [Obsolete("This is an obsolete version, the function still working, however, you should use the new version of UpdateDetail")]
        public static void UpdateDetail(String SiteName, String Name, String Description, bool HasHomeFolder, String HomeFolder, bool IsHomeFolderRoot, bool CanExpire, String ExpirationDate, String Password, String FullName, String Email, bool EnableHTTP, bool EnableHTTPS, bool EnableFTP, bool EnableWTC, bool EnableFTPS, bool EnableSFTP , bool ValidHomeFolder)
        {
            UpdateDetail(SiteName, null, Name, Description, HasHomeFolder, HomeFolder, IsHomeFolderRoot, CanExpire, ExpirationDate, Password, FullName, Email, EnableHTTP, EnableHTTPS, EnableFTP, EnableWTC, EnableFTPS, EnableSFTP, ValidHomeFolder, null, null, null);
        }
        
        /// <summary>
        /// Every flag is given with Inherited false. A null Active becomes an inherited enable
        /// (true, true) instead of being left unset, so the last overload always receives a
        /// non-null Active from here.
        /// </summary>
        public static void UpdateDetail(String SiteName, Nullable<bool> Active, String Name, String Description, bool HasHomeFolder, String HomeFolder, bool IsHomeFolderRoot, bool CanExpire, String ExpirationDate, String Password, String FullName, String Email, bool EnableHTTP, bool EnableHTTPS, bool EnableFTP, bool EnableWTC, bool EnableFTPS, bool EnableSFTP , bool ValidHomeFolder, String CustomField1, String CustomField2, String CustomField3)
        {
            EFTAdvBool advBool = new EFTAdvBool();

            if (Active != null)
            {
                UpdateDetail(SiteName, advBool.TransformValue((bool)Active, false), Name, Description, advBool.TransformValue(HasHomeFolder, false), HomeFolder, advBool.TransformValue(IsHomeFolderRoot, false), advBool.TransformValue(CanExpire, false), ExpirationDate, Password, FullName, Email, advBool.TransformValue(EnableHTTP, false), advBool.TransformValue(EnableHTTPS, false), advBool.TransformValue(EnableFTP, false), advBool.TransformValue(EnableWTC, false), advBool.TransformValue(EnableFTPS, false), advBool.TransformValue(EnableSFTP, false), ValidHomeFolder, CustomField1, CustomField2, CustomField3);
            }
            else
            {
                UpdateDetail(SiteName, advBool.TransformValue(true, true), Name, Description, advBool.TransformValue(HasHomeFolder, false), HomeFolder, advBool.TransformValue(IsHomeFolderRoot, false), advBool.TransformValue(CanExpire, false), ExpirationDate, Password, FullName, Email, advBool.TransformValue(EnableHTTP, false), advBool.TransformValue(EnableHTTPS, false), advBool.TransformValue(EnableFTP, false), advBool.TransformValue(EnableWTC, false), advBool.TransformValue(EnableFTPS, false), advBool.TransformValue(EnableSFTP, false), ValidHomeFolder, CustomField1, CustomField2, CustomField3);
            }
        }
        

        /// <summary>
        /// The User is not loaded first, so every field is taken from the arguments. Null
        /// Description, Email or FullName, an empty Password for an existing user and empty custom
        /// fields leave the server values unchanged. AutoAssignFolder and UserSettingTemplate are
        /// never set, so no folder is created and the user is not moved.
        /// </summary>
        public static void UpdateDetail(String SiteName, Nullable<EFTAdvBool> Active, String UserName, String Description, EFTAdvBool HasHomeFolder, String HomeFolder, EFTAdvBool IsHomeFolderRoot, EFTAdvBool CanExpire, String ExpirationDate, String Password, String FullName, String Email, EFTAdvBool EnableHTTP, EFTAdvBool EnableHTTPS, EFTAdvBool EnableFTP, EFTAdvBool EnableWTC, EFTAdvBool EnableFTPS, EFTAdvBool EnableSFTP , bool ValidHomeFolder, String CustomField1, String CustomField2, String CustomField3)
        {
            Trace.TraceInformation("START-> GetDetail() ");
            Trace.Indent();
            User user = new User(SiteName, UserName);
            
            // With a null Active, Enable keeps its default (false, not inherited) and is saved as
            // SFTP_FALSE.
            if(Active != null) user.Enable = (EFTAdvBool)Active;

            user.Description = Description;
            user.HasHomeFolder = HasHomeFolder;
            user.HomeFolder = HomeFolder;
            user.IsHomeFolderRoot = IsHomeFolderRoot;
            user.Expire = CanExpire;
            // The setter parses with the current culture, while SaveGeneralSettings reparses the
            // formatted text with the invariant culture.
            user.ExpirationDate = ExpirationDate;
            user.Password = Password;
            user.FullName = FullName;
            user.Email = Email;
            user.CustomField1 = CustomField1;
            user.CustomField2 = CustomField2;
            user.CustomField3 = CustomField3;

            // Struct assignment copies each flag pair into the user's connection settings.
            user.ConnectionsSettings.HTTP = EnableHTTP;
            user.ConnectionsSettings.HTTPS = EnableHTTPS;
            user.ConnectionsSettings.FTP = EnableFTP;
            user.ConnectionsSettings.FTPS = EnableFTPS;
            user.ConnectionsSettings.SFTP = EnableSFTP;
            user.ConnectionsSettings.WTC = EnableWTC;

            user.Save();

            Trace.Unindent();
            Trace.TraceInformation("END-> GetDetail() ");
        }
    }
}
