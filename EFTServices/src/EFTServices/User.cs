/*
 * Holds one user account's settings for a named site and copies them to and from the server
 * through the inherited Connection object. Each load, save or delete method calls Connect, then
 * LoadInterface, which looks up the site and user and stores their interfaces on Connection. The
 * method then reads or writes through Connection.IUserSetting and Connection.ISite, and calls
 * Close in a finally block. SaveGeneralSettings creates the user when the lookup fails, so Save
 * runs it before SaveConnectionSettings, which requires an existing user. EFTAdvBool pairs a value
 * with an inherited flag and maps the pair onto the server's three-state SFTPAdvBool.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using static CaldaVel.EFTAdhoc.Common.Configuration;

namespace CaldaVel.EFTServices
{
    /// <summary>
    /// A user's general settings and per-protocol flags; constructing it only records the names,
    /// and nothing is read from the server until a Load method runs.
    /// </summary>
    [Serializable]
    public class User : ClientSettings, IEFTObject
    {
        /// <summary>
        /// When this is non-null, SaveGeneralSettings moves the user to the settings level of this
        /// name as its last step.
        /// </summary>
        public String UserSettingTemplate {get;set;}
        public String UserName {get;set;}
        /// <summary>
        /// Reads Enable.Value only, so an enabled flag that is marked inherited still reports true
        /// here.
        /// </summary>
        public bool IsActive { get { return Enable.Value; } }
        /// <summary>
        /// These are struct fields, so assigning one copies both flags; Load methods fill them and
        /// SaveGeneralSettings writes them back through GetValue.
        /// </summary>
        public EFTAdvBool Enable;
        public EFTAdvBool Expire;
        public EFTAdvBool HasHomeFolder;
        public EFTAdvBool IsHomeFolderRoot;
        
        /// <summary>
        /// One entry per protocol, filled by LoadConnectionSettings and turned into server calls by
        /// SaveConnectionSettings.
        /// </summary>
        public UserConnectionsSettingsData ConnectionsSettings;
        public bool CanExpire { get { return Expire.Value; } }
        /// <summary>
        /// Any date with a year of 1900 or earlier, including the default DateTime of year 1, reads
        /// back as "". Other dates are formatted MM/dd/yyyy in the invariant culture, so the third
        /// of May gives "05/03/" followed by the four-digit year.
        /// </summary>
        public String ExpirationDate {
            get
            {
                if (_ExpirationDate.Year <= 1900) { return ""; }
                else { return _ExpirationDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture); }
            }
            // "" stores the default DateTime, which the getter reports as "" again; other text is
            // parsed with the current culture, and a null string becomes DateTime.MinValue, which
            // also reads back as "".
            set
            {
                if(value == ""){_ExpirationDate = new DateTime();}
                else{_ExpirationDate = Convert.ToDateTime(value);}
            }
        }
        /// <summary>
        /// Write-only; SaveGeneralSettings passes it to CreateUserEx for a new user, or to
        /// ChangeUserPassword for an existing user only when it is non-empty.
        /// </summary>
        public String Password { set { _Password = value; } }
        public PasswordType Passwordtype { set { _PasswordType = value; } }
        public String FullName { get; set; }
        public String Phone { get; set; }
        public String Fax { get; set; }
        public String Email { get; set; }
        public String Pager { get; set; }
        public String CustomField1 { get; set; }
        public String CustomField2 { get; set; }
        public String CustomField3 { get; set; }
        public String Comments { get; set; }
        /// <summary>
        /// Write-only; when it is true and HomeFolder is non-empty, SaveGeneralSettings asks the
        /// site to create the physical folder.
        /// </summary>
        public bool AutoAssignFolder { set { _AutoAssignFolder = value; } }

        /// <summary>
        /// Stays the default DateTime until it is set or loaded, which makes ExpirationDate read
        /// "".
        /// </summary>
        private DateTime _ExpirationDate;
        private String _Password;
        private bool _AutoAssignFolder;
        private PasswordType _PasswordType;

        /// <summary>
        /// SiteName is used by LoadInterface to find the site and UserName to find the user inside
        /// it.
        /// </summary>
        public User(String SiteName, String UserName) {
            this.UserName = UserName;
            this.SiteName = SiteName;
            base.useConfigurationFile = true;
        }

        /// <summary>
        /// Throws ApplicationException("User not found") when LoadInterface fails; Close still runs
        /// in the finally block.
        /// </summary>
        public void LoadGeneralSettings()
        {
            Trace.TraceInformation("START-> LoadGeneralSettings from EFT Server");
            Trace.Indent();

                Connect();
                try
                {
                    if (LoadInterface())
                    {
                        Description = Connection.IUserSetting.GetDescription();
                        // The out call replaces the initial object. Expire.Value takes the call's
                        // return value, and Expire.Inherited is true whenever the returned date
                        // object is non-null.
                        Object objExpirationDate = new Object();
                        Expire.SetValue(Connection.IUserSetting.GetExpirationDate(out objExpirationDate), objExpirationDate != null);
                        // A null date object converts to DateTime.MinValue, which ExpirationDate
                        // then reports as "".
                        _ExpirationDate = Convert.ToDateTime(objExpirationDate);
                        FullName = Connection.IUserSetting.FullName;
                        Email = Connection.IUserSetting.Email;
                        CustomField1 = Connection.IUserSetting.Custom1;
                        CustomField2 = Connection.IUserSetting.Custom2;
                        CustomField3 = Connection.IUserSetting.Custom3;
                        Object value;

                        // The out value is unboxed as the inherited flag, so a null out value
                        // would throw here.
                        bool enabled = Connection.IUserSetting.GetEnableAccount(out value);
                        bool inherited = (bool)value;
                        Enable.SetValue(enabled, inherited);

                            
                        IsHomeFolderRoot.SetValue(Connection.IUserSetting.GetHomeDirIsRoot(out value), (bool)value);
                        // HomeFolder belongs to the base class; it is read between the two
                        // home-folder flag calls.
                        HomeFolder = Connection.IUserSetting.GetHomeDirString();
                        HasHomeFolder.SetValue(Connection.IUserSetting.GetHomeDir(out value), (bool)value);
                    }
                    else
                    {
                        throw new ApplicationException("User not found");
                    }
                }
                finally
                {
                    Close();
                }

            Trace.Unindent();
            Trace.TraceInformation("END-> LoadGeneralSettings from EFT Server");
        }

        /// <summary>
        /// Fills each protocol entry in ConnectionsSettings with the enabled value the server
        /// returns and the inherited flag from its out value; throws "User not found" when the
        /// lookup fails.
        /// </summary>
        public void LoadConnectionSettings()
        {
            Trace.TraceInformation("START-> LoadConnectionSettings from EFT Server");
            Trace.Indent();

                Connect();
                try
                {
                    if (LoadInterface())
                    {
                        Object value;
                        // The shared value variable is overwritten by each out call before it is
                        // unboxed.
                        ConnectionsSettings.HTTP.SetValue(Connection.IUserSetting.GetClearHTTP(out value), (bool)value);
                        ConnectionsSettings.HTTPS.SetValue(Connection.IUserSetting.GetHTTPS(out value), (bool)value);
                        ConnectionsSettings.FTP.SetValue(Connection.IUserSetting.GetClearFTP(out value), (bool)value);
                        ConnectionsSettings.FTPS.SetValue(Connection.IUserSetting.GetFTPS(out value), (bool)value);
                        ConnectionsSettings.SFTP.SetValue(Connection.IUserSetting.GetSFTP(out value), (bool)value);
                        ConnectionsSettings.WTC.SetValue(Connection.IUserSetting.GetAppletEnabled(out value), (bool)value);
                    }
                    else
                    {
                        throw new ApplicationException("User not found");
                    }
                }
                finally
                {
                    Close();
                }
            Trace.Unindent();
            Trace.TraceInformation("END-> LoadConnectionSettings from  EFT Server");
        }
                
        /// <summary>
        /// When the lookup fails, the server settings are refreshed and the user is created under
        /// Adhoc.SettingsLevel with the stored password. The lookup is then retried, and after one
        /// more refresh and retry a second failure throws "Error Loading User". newUser marks that
        /// the password was already set at creation.
        /// </summary>
        public void SaveGeneralSettings()
        {
            Trace.TraceInformation("START-> Save GeneralSettings");
            Trace.Indent();

            bool newUser = false;

            Connect();
                try
                {
                    if (LoadInterface() == false)
                    {
                        Connection.IServer.RefreshSettings();
                        Connection.ISite.CreateUserEx(UserName, _Password, (int)_PasswordType, Description, "", false, false, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.SettingsLevel, SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED);
                        if (LoadInterface() == false)
                        {
                            Connection.IServer.RefreshSettings();
                            if (LoadInterface())
                            {
                                newUser = true;
                            }
                            else
                            {
                                throw new ApplicationException("Error Loading User");
                            }
                        }
                        else
                        {
                            newUser = true;
                        }
                    }

                    // A null Description leaves the server value unchanged, while an empty string
                    // is still written.
                    if (Description != null) Connection.IUserSetting.SetDescription(Description);

                    // Existing users keep their password unless a non-empty one was set.
                    if (newUser == false )
                    {
                        if (String.IsNullOrEmpty(_Password) == false) {
                            Connection.ISite.ChangeUserPassword(UserName, _Password, (int)_PasswordType);
                        }
                    }
                    // If CanExpire is false, an empty date sends DateTime.MinValue; if it is true,
                    // an empty date sends today. A non-empty date is parsed with the invariant
                    // culture, matching the getter's MM/dd/yyyy output. The getter never returns
                    // null, so the null checks never match.
                    Object objExpirationDate;
                    if (CanExpire == false)
                    {
                        if (ExpirationDate == "" || ExpirationDate == null)
                        {
                            objExpirationDate = DateTime.MinValue;
                        }
                        else
                        {
                            objExpirationDate = Convert.ToDateTime(ExpirationDate, CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        if (ExpirationDate == "" || ExpirationDate == null)
                        {
                            objExpirationDate = System.DateTime.Today;
                        }
                        else
                        {
                            objExpirationDate = Convert.ToDateTime(ExpirationDate, CultureInfo.InvariantCulture);
                        }
                    }
                    // CanExpire passes Expire.Value only, so an inherited Expire is sent as a
                    // plain true or false.
                    Connection.IUserSetting.SetExpirationDate(ref objExpirationDate, CanExpire);
                    if (Email != null) Connection.IUserSetting.Email = Email;
                    // Empty or null custom fields are skipped, so this method cannot clear them on
                    // the server.
                    if (String.IsNullOrEmpty(CustomField1) == false)
                        Connection.IUserSetting.Custom1 = CustomField1;
                    if (String.IsNullOrEmpty(CustomField2) == false)
                        Connection.IUserSetting.Custom2 = CustomField2;
                    if (String.IsNullOrEmpty(CustomField3) == false)
                        Connection.IUserSetting.Custom3 = CustomField3;
                    if (Email != null) Connection.IUserSetting.Email = Email;


                    // GetValue sends SFTP_INHERITED whenever the inherited flag is set, whatever
                    // Value holds.
                    Connection.IUserSetting.SetHomeDirIsRoot(IsHomeFolderRoot.GetValue());
                    Connection.IUserSetting.SetHomeDir(HasHomeFolder.GetValue());

                    // The physical folder is created only when AutoAssignFolder is true and
                    // HomeFolder is non-empty.
                    if (String.IsNullOrEmpty(HomeFolder) == false)
                    {
                        Connection.IUserSetting.SetHomeDirString(HomeFolder);
                        if (_AutoAssignFolder) Connection.ISite.CreatePhysicalFolder(HomeFolder); 
                    }
                    Connection.IUserSetting.SetEnableAccount(Enable.GetValue());
                    if (String.IsNullOrEmpty(HomeFolder) == false)
                        Connection.IUserSetting.SetHomeDirString(HomeFolder);

                    if (FullName != null) Connection.IUserSetting.FullName = FullName;
                    // Runs after every other setting is written, so the user is moved only after
                    // it has been created and configured.
                    if (UserSettingTemplate != null) Connection.ISite.MoveUserToSettingsLevel(UserName, UserSettingTemplate);
                }
                finally
                {
                    Close();
                }           
            Trace.Unindent();
            Trace.TraceInformation("END-> Save GeneralSettings");
        }

        /// <summary>
        /// Overwrites perm.Client on the caller's object with this user's name, then hands the set
        /// to a new Site for the same site name.
        /// </summary>
        public void SavePermissions(PermissionSet perm)
        {
            perm.Client = UserName;
            new Site(SiteName).SetPermissions(perm, false);
        }

        /// <summary>
        /// Requires the user to exist and throws "User not found" otherwise, which is why Save runs
        /// SaveGeneralSettings first.
        /// </summary>
        public void SaveConnectionSettings()
        {
            Trace.TraceInformation("START-> SaveConnectionSettings from EFT Server");
            Trace.Indent();
                    Connect();
                    try
                    {
                        if (LoadInterface())
                        {
                            if (LoadInterface() == false)
                            {
                                Connection.ISite.CreateUserEx(UserName, _Password, (int)_PasswordType, Description, "", false, false, "", SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); 
                            }

                            // For each protocol the inherited flag wins over Value, the same order
                            // used by EFTAdvBool.GetValue.
                            if(ConnectionsSettings.HTTP.Inherited)
                            { Connection.IUserSetting.SetClearHTTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); }
                            else if(ConnectionsSettings.HTTP.Value)
                            { Connection.IUserSetting.SetClearHTTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE); }
                            else
                            { Connection.IUserSetting.SetClearHTTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE); }

                            if (ConnectionsSettings.HTTPS.Inherited)
                            { Connection.IUserSetting.SetHTTPS(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); }
                            else if (ConnectionsSettings.HTTPS.Value)
                            { Connection.IUserSetting.SetHTTPS(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE); }
                            else
                            { Connection.IUserSetting.SetHTTPS(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE); }

                            if (ConnectionsSettings.FTP.Inherited)
                            { Connection.IUserSetting.SetClearFTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); }
                            else if (ConnectionsSettings.FTP.Value)
                            { Connection.IUserSetting.SetClearFTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE); }
                            else
                            { Connection.IUserSetting.SetClearFTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE); }

                            if (ConnectionsSettings.SFTP.Inherited)
                            { Connection.IUserSetting.SetSFTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); }
                            else if (ConnectionsSettings.SFTP.Value)
                            { Connection.IUserSetting.SetSFTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE); }
                            else
                            { Connection.IUserSetting.SetSFTP(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE); }

                            if (ConnectionsSettings.FTPS.Inherited)
                            { Connection.IUserSetting.SetFTPS(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); }
                            else if (ConnectionsSettings.FTPS.Value)
                            { Connection.IUserSetting.SetFTPS(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE); }
                            else
                            { Connection.IUserSetting.SetFTPS(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE); }

                            if (ConnectionsSettings.WTC.Inherited)
                            { Connection.IUserSetting.SetAppletEnabled(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED); }
                            else if (ConnectionsSettings.WTC.Value)
                            { Connection.IUserSetting.SetAppletEnabled(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE); }
                            else
                            { Connection.IUserSetting.SetAppletEnabled(SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE); }

                        }
                        else
                        {
                            throw new ApplicationException("User not found");
                        }
                    }
                    finally
                    {
                        Close();
                    }
                Trace.Unindent();
                Trace.TraceInformation("END-> SaveConnectionSettings from EFT Server");
        }

        /// <summary>
        /// Passing false makes no server change, but the user must still exist or "User not found"
        /// is thrown.
        /// </summary>
        public void SetForcePasswordChange(bool value)
        {
            Trace.TraceInformation("START-> SetForcePasswordChange()");
            Trace.Indent();
            Connect();
            try
            {
                if (LoadInterface())
                {
                    if (value) Connection.IUserSetting.ForcePasswordChange();
                }
                else
                {
                    throw new ApplicationException("User not found");
                }
            }
            finally
            {
                Close();
            }
            Trace.Unindent();
            Trace.TraceInformation("END-> SetForcePasswordChange()");
        }

        /// <summary>
        /// Returns true only when the site exists and the user lookup returns a non-null settings
        /// interface, and it leaves both interfaces on Connection for the caller. The server's
        /// "Could not find the specified user/group in the permissions tree" message is treated as
        /// a missing user, and any other exception is rethrown.
        /// </summary>
        private bool LoadInterface()
        {
            Connect();
            try
            {
                if (Connection.SiteExist(SiteName))
                {
                    Connection.ISite = Connection.GetISite(SiteName);
                    Connection.IUserSetting = Connection.GetIUserSettings(UserName);
                    return (Connection.IUserSetting != null);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (ex.Message == "Could not find the specified user/group in the permissions tree")
                    return false;
                throw;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Reports whether the site and user can be found, using the same lookup as the other
        /// methods.
        /// </summary>
        public bool Exist()
        {
           
            return LoadInterface();
        }

        /// <summary>
        /// Each of the two loads opens and closes its own connection, and a missing user stops at
        /// the first one.
        /// </summary>
        public void Load()
        {
            Trace.TraceInformation("START-> Load User from EFT Server");
            Trace.Indent();
            LoadGeneralSettings();
            LoadConnectionSettings();
            Trace.Unindent();
            Trace.TraceInformation("END-> Load User from EFT Server");
        }

        /// <summary>
        /// General settings go first because they create a missing user, and SaveConnectionSettings
        /// throws if the user is absent.
        /// </summary>
        public void Save()
        {
            Trace.TraceInformation("START-> Save User Detail");
            Trace.Indent();
            SaveGeneralSettings();
            SaveConnectionSettings();
            Trace.Unindent();
            Trace.TraceInformation("END-> Save User Detail");
        }

        /// <summary>
        /// Throws "User not found" instead of treating an absent user as already deleted.
        /// </summary>
        public void Delete()
        {
            Trace.TraceInformation("START-> Delete User from EFT Server");
            Trace.Indent();
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.RemoveUser(UserName);
                }
                else
                {
                    throw new ApplicationException("User not found");
                }
            }
            finally
            {
                Close();
            }
            Trace.Unindent();
            Trace.TraceInformation("END-> Delete User from EFT Server");
        }
    }
    /// <summary>
    /// A boolean setting plus a flag saying whether it comes from the inherited level rather than
    /// from this user.
    /// </summary>
    [Serializable]
    public struct EFTAdvBool
    {
        public void SetValue(bool value, bool inherited)
        {
            Inherited = inherited;
            Value = value;
        }
        /// <summary>
        /// Only 1 maps to true; 0, 2 and -1 all give false.
        /// </summary>
        public void SetValue(int value, bool inherited)
        {
            if (value == 1) Value = true;
            else Value = false;

            Inherited = inherited;
        }
        /// <summary>
        /// Sets this instance and returns a separate copy, so each call in UserHelper yields an
        /// independent value even though one variable is reused.
        /// </summary>
        public EFTAdvBool TransformValue(bool value, bool inherited)
        {
            EFTAdvBool temp;
            temp.Value = value;
            temp.Inherited = inherited;

            this.Inherited = inherited;
            this.Value = value;

            return temp;
        }
        public EFTAdvBool(bool value, bool inherited)
        {
            Value = value;
            Inherited = inherited;
        }
        public bool Inherited;
        public bool Value;
        /// <summary>
        /// Inherited takes priority, so Value true with Inherited true gives SFTP_INHERITED, and
        /// Value true with Inherited false gives SFTP_TRUE.
        /// </summary>
        public SFTPCOMINTERFACELib.SFTPAdvBool GetValue()
        {
            if (this.Inherited)
                return SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_INHERITED;
            else if (this.Value) return SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_TRUE;
            else return SFTPCOMINTERFACELib.SFTPAdvBool.SFTP_FALSE;
        }
    }
}
