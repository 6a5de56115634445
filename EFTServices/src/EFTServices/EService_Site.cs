/*
 * Represents one site on the EFT server, picked by Name or, when Name is empty, by the numeric ID
 * given to the constructor. Public operations follow one pattern: Connect, call LoadInterface to
 * select the matching site into the shared Connection.ISite, invoke the COM site method, and Close
 * in a finally block. LoadInterface opens and closes its own connection inside the caller's, and
 * the caller then works on the Connection.ISite it selected. When the site cannot be found, most
 * operations do nothing and return a default such as 0, an empty list, an empty string or false.
 * LoadGeneralSettings throws instead.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using SFTPCOMINTERFACELib;
using System.Diagnostics;

namespace CaldaVel.EFTServices
{
    public partial class Site: Base, IEFTObject
    {
        #region Fields

        private string _url;
        /// <summary>
        /// Set only by the Site(int) constructor. LoadInterface uses it only when Name is empty.
        /// </summary>
        private int _ID;

        #endregion

        #region Properties

        public int ID
        {
            get
            {
                return _ID;
            }
        }

        public string Name { get; set; }

        /// <summary>
        /// RootFolder and AuthenticationManagerIdentifier are filled by LoadGeneralSettings.
        /// </summary>
        public string RootFolder { get; set; }

        public AuthenticationManagerIdentifierTypes AuthenticationManagerIdentifier { get; set; }

        public IAuthenticationManagerDatabaseConfiguration AuthenticationManagerDatabaseConfiguration { get; set; }

        public int HomeIP { get; set; }

        public int[] Ports { get; set; }

        public bool isHomeFolderCreated { get; set; }

        public bool isFullPermGranted { get; set; }

        public bool isAutoStart { get; set; }

        public SiteStatus State { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets the URL of the web service
        /// </summary>
        public string Url 
        {
            get 
            {
                // When present, the EFTWebService_URL app setting overrides and overwrites any
                // value assigned through the setter. Example: after setting "a" with the key
                // configured as "b", the getter returns "b" and _url becomes "b". Without the key,
                // the last assigned value (or null) is returned.
                if (ConfigurationManager.AppSettings["EFTWebService_URL"] != null)
                {
                    _url = ConfigurationManager.AppSettings["EFTWebService_URL"];
                }
                return _url;
            }
            set { _url = value; }
        }

        /// <summary>
        /// Name stays null here, so LoadInterface looks the site up by ID.
        /// </summary>
        public Site(int ID)
        {
            _ID = ID;
            useConfigurationFile = true;
            return;
        }

        public Site(string SiteName)
        {
            // _ID stays 0, and the name drives every lookup.
            this.Name = SiteName;
            useConfigurationFile = true;
            return;
        }

        #region Methods

        /// <summary>
        /// Count the number of users on a site
        /// </summary>
        /// <returns></returns>
        public long CountUsers()
        {
            Trace.TraceInformation("START-> CountUsers from EFT Server");
            long count = 0;
            Connect();
            try
            {
                if (LoadInterface())
                {
                    // Only the length of the array returned by GetUsers is used. The count stays 0
                    // when the site is not found.
                    Array users = (Array)Connection.ISite.GetUsers();
                    count = users.LongLength;
                }
            }
            finally
            {
                Close();
            }
            return count;
        }

        /// <summary>
        /// Get all the user names of the users on a site
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllUserNames()
        {
            Trace.TraceInformation("START-> GetAllUserNames from EFT Server");
            List<string> userNames = new List<string>();

            Connect();

            try
            {
                if (LoadInterface())
                {
                    object[] users = (object[])Connection.ISite.GetUsers();
                    // Each element is converted with Convert.ToString, giving one string per
                    // element of the server's array.
                    userNames = new List<string>(Array.ConvertAll<object, string>(users, value => Convert.ToString(value)));
                }
            }
            finally
            {
                Close();
            }

            return userNames;
        }
        /// <summary>
        /// Get all the user setting templates from the Site
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllUserSettingsTemplateNames()
        {
            Trace.TraceInformation("START-> GetAllUserSettingsTemplatedNames from EFT Server");
            List<string> userNames = new List<string>();

            Connect();

            try
            {
                if (LoadInterface())
                {
                    // The names returned by GetSettingsLevels become the list. An unknown site
                    // yields an empty list.
                    object[] templateList = (object[])Connection.ISite.GetSettingsLevels();
                    userNames = new List<string>(Array.ConvertAll<object, string>(templateList, value => Convert.ToString(value)));
                }
            }
            finally
            {
                Close();
            }

            return userNames;
        }

        /// <summary>
        /// Creates a user on the EFT Server
        /// </summary>
        /// <param name="UserName">Name of the user</param>
        /// <param name="Password">Password</param>
        /// <param name="PwdType">PasswordType</param>
        /// <param name="Description">Description</param>
        public void CreateUser(string UserName, string Password, int PwdType, string Description)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    // Passes SFTPAdvBool.abInherited as the last argument; the extended overload
                    // below does the same.
                    Connection.ISite.CreateUser(UserName, Password, PwdType, Description, SFTPAdvBool.abInherited);
                }
            }
            finally
            {
                Close();
            }

        }
        /// <summary>
        /// Creates a user on the EFT Server
        /// </summary>
        /// <param name="UserName">Name of the user</param>
        /// <param name="Password">Password</param>
        /// <param name="PwdType">PasswordType</param>
        /// <param name="Description">Description</param>
        public void CreateUser(string UserName, string Password, int PwdType, string Description, string FullName, bool CreateHomeFolder, bool AssignFullPermissionsForHomeFolder, string UserSettingsTemplate)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    // Like the shorter overload, this returns without error when the site is not
                    // found.
                    Connection.ISite.CreateUserEx(UserName, Password, PwdType, Description, FullName, CreateHomeFolder, AssignFullPermissionsForHomeFolder, UserSettingsTemplate, SFTPAdvBool.abInherited);
                }
            }
            finally
            {
                Close();
            }

        }

        public string CreateComplexPassword(string Username, string SettingsLevel)
        {
            string complexPassword = "";
            
            Connect();

            try
            {
                if (LoadInterface())
                {
                    // Null arguments are sent as empty strings. The result stays "" when the site
                    // is not found.
                    complexPassword = Connection.ISite.CreateComplexPasswordEx(Username ?? "", SettingsLevel ?? "");
                }
            }
            finally
            {
                Close();
            }

            return complexPassword;
        }
        /// <summary>
        /// Create a virtual folder on the EFT Server
        /// </summary>
        /// <param name="FolderName">The virtual folder name to be created</param>
        /// <param name="TargetPath">The physical path of the folder</param>
        public void CreateVirtualFolder(string FolderName, string TargetPath)
        {
            // load the xfer server interface
            Connect();

            try
            {
                if (LoadInterface())
                {
                    // Runs only if the site is found; otherwise the method returns without doing
                    // anything.
                    Connection.ISite.CreateVirtualFolder(FolderName, TargetPath);
                }
            }
            finally
            {
                // release everything
                Close();
            }

            return;
        }

        /// <summary>
        /// Verifies a user's password on the EFT Server
        /// </summary>
        /// <param name="username">The Username</param>
        /// <param name="Password">The Password</param>
        /// <returns></returns>
        public bool ValidatePassword(string username, string Password)
        {
            bool validated = false;

            Trace.TraceInformation("START-> ValidatePassword");
            Trace.Indent();

            // load the xfer server interface
            Connect();
            try
            {
                // If the site is not found, the server settings are refreshed once and the lookup
                // is retried. Returning false inside the try still runs the finally block, so
                // Close and the closing trace still happen.
                if (!LoadInterface())
                {
                    Connection.IServer.RefreshSettings();
                    if (!LoadInterface())
                    {
                        return false;
                    }
                }
                // With a name, the site is fetched again by name right before validating. With
                // only an ID, the ISite that LoadInterface selected is used.
                if (!string.IsNullOrEmpty(Name)) Connection.ISite = Connection.GetISite(Name);
                validated = Connection.ISite.ValidatePassword(username, Password);
            }
            finally
            {
                // release everything
                Close();
                Trace.Unindent();
                Trace.TraceInformation("END-> ValidatePassword");
            }

            return validated;
        }

        /// <summary>
        /// Creates a Usersetting Template
        /// </summary>
        /// <param name="UserSettingTemplateName">Name of Template</param>
        /// <param name="Description">Description</param>
        public void CreateUserSetting(string UserSettingTemplateName, string Description)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.CreateSettingsLevel(UserSettingTemplateName, Description);
                }
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Deletes a UserSettingName
        /// </summary>
        /// <param name="UserSettingTemplateName">Name of the usersetting</param>
        public void DeleteUserSetting(string UserSettingTemplateName)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.RemoveSettingsLevel(UserSettingTemplateName);
                }
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Renames a UserSettingTemplateName
        /// </summary>
        /// <param name="oldName">Old name of usersetting template</param>
        /// <param name="newName">New name of usersetting template</param>
        public void RenameUserSetting(string oldName, string newName)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.RenameSettingsLevel(oldName, newName);
                }
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Moves a user to a new UserSetting Template
        /// </summary>
        /// <param name="username">Name of user</param>
        /// <param name="newUserSettingLevel">Name of new userSetting template</param>
        public void MoveUsertoUserSettingLevel(string username, string newUserSettingLevel)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.MoveUserToSettingsLevel(username, newUserSettingLevel);
                }
            }
            finally
            {
                Close();
            }
        }

        public void SetHomeFolder(string username, string HomeFolder)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    // The user's settings object is stored on Connection.IUserSetting, and its
                    // home directory is then set through it.
                    Connection.IUserSetting = Connection.ISite.GetUserSettings(username);
                    Connection.IUserSetting.SetHomeDirString(HomeFolder);
                }
            }
            finally
            {
                Close();
            }
        }

        public string GetHomeFolder(string username)
        {
            string homefolder = "";

            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.IUserSetting = Connection.ISite.GetUserSettings(username);
                    // Returns "" when the site is not found.
                    homefolder = Connection.IUserSetting.GetHomeDirString();
                }
            }
            finally
            {
                Close();
            }
            
            return homefolder;
        }

        public void ChangeUserPassword(string userName, string NewPassword)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    // Always uses the Regular password type, whatever type the user was created
                    // with.
                    Connection.ISite.ChangeUserPassword(userName, NewPassword, (int)PasswordType.Regular);
                }
            }
            finally
            {
                Close();
            }
  
        }

        public void MoveUserToSettingsLevel(string userName, string NewUserSettingLevel)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    // Makes the same server call as MoveUsertoUserSettingLevel above.
                    Connection.ISite.MoveUserToSettingsLevel(userName, NewUserSettingLevel);
                }
            }
            finally
            {
                Close();
            }
        }

        public void AddUserToPermissionGroup(string userName, string Group)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.AddUserToPermissionGroup(userName, Group);
                }
            }
            finally
            {
                Close();
            }
            
        }

        public void RemoveUserFromPermissionGroup(string userName, string Group)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.RemoveUserFromPermissionGroup(userName, Group);
                }
            }
            finally
            {
                Close();
            }
        }

        public void SetPermissions(PermissionSet newPermissionSet, bool RemoveOtherPermissions)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    // Starts from a blank permission for the given folder and client. Only the
                    // eleven File and Dir flags copied below carry over to the server.
                    Permission NewPermission = Connection.ISite.GetBlankPermission(newPermissionSet.Folder, newPermissionSet.Client);

                    NewPermission.FileUpload = newPermissionSet.FileUpload;
                    NewPermission.FileDownload = newPermissionSet.FileDownload;
                    NewPermission.FileRename = newPermissionSet.FileRename;
                    NewPermission.FileDelete = newPermissionSet.FileDelete;
                    NewPermission.FileAppend = newPermissionSet.FileAppend;
                    NewPermission.DirCreate = newPermissionSet.DirCreate;
                    NewPermission.DirDelete = newPermissionSet.DirDelete;
                    NewPermission.DirList = newPermissionSet.DirList;
                    NewPermission.DirShowHidden = newPermissionSet.DirShowHidden;
                    NewPermission.DirShowInList = newPermissionSet.DirShowInList;
                    NewPermission.DirShowReadOnly = newPermissionSet.DirShowReadOnly;

                    // RemoveOtherPermissions is passed straight through to the server.
                    Connection.ISite.SetPermission(NewPermission, RemoveOtherPermissions);
                }
            }
            finally
            {
                Close();
            }
        }

        public void CreateGroup(string Group)
        {
            // load the xfer server interface
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.CreatePermissionGroup(Group);
                }
            }
            finally
            {
                // release everything
                Close();
            }
        }

        public string GetPhysicalPath(string VirtualFolder)
        {
            string PhysicalPath = "";

            Connect();
           
            try
            {
                if (LoadInterface())
                {
                    // Returns "" when the site is not found.
                    PhysicalPath = Connection.ISite.GetPhysicalPath(VirtualFolder);
                }
            }
            finally
            {
                Close();
            }
            
            return PhysicalPath;
            
        }

        public bool doesFolderExist(string VirtualFolder)
        {
            bool found = false;
            Connect();
            try
            {
                if (LoadInterface())
                {
                    try
                    {
                        // The returned folder list is discarded; the call serves only as an
                        // existence probe.
                        Connection.ISite.GetFolderList(VirtualFolder);
                        found = true;
                    }
                    catch (Exception ex)
                    {
                        // Only this exact message means "not found". Any other error, including a
                        // differently worded one, propagates to the caller.
                        if (ex.Message == "Failed to find specified folder in VFS")
                        {
                            found = false;
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
            }
            finally
            {
                Close();
            }

            return found;
        }

        public void RemoveFolder(string VirtualFolder)
        {
            Connect();

            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.RemoveFolder(VirtualFolder);
                }
            }
            finally
            {
                Close();
            }
        }

        public void CreatePhysicalFolder(string Folder)
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.CreatePhysicalFolder(Folder);
                }
            }
            finally
            {
                Close();
            }
        }

        public bool UserNameExist(string UserName)
        {
            const string tracelevel = "3";
            Trace.WriteLine("START-> UserNameExist()", tracelevel);
            bool userExist = false;

            Connect();

            try
            {
                try
                {
                    if (LoadInterface())
                    {
                        // Existence is probed by fetching the user's settings, and a missing user
                        // surfaces as an exception.
                        Connection.IUserSetting = Connection.ISite.GetUserSettings(UserName);
                        // Reached only if GetUserSettings did not throw. When the site is not
                        // found, the flag stays false.
                        userExist = true;
                    }
                }
                catch (Exception ex)
                {
                    // The not-found text can be replaced through the doesUserExistExMessage app
                    // setting. It is matched as a substring, unlike the exact comparison in
                    // doesFolderExist.
                    string userNotFound = "Could not find the specified user/group in the permissions tree";

                    if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["doesUserExistExMessage"]))
                    {
                        userNotFound = ConfigurationManager.AppSettings["doesUserExistExMessage"];
                    }

                    if (ex.Message.Contains(userNotFound))
                    {
                        userExist = false;
                    }
                    else 
                    {
                        throw ex; 
                    }
                }
            }
            finally
            {
                // release everything
                Close();
                Trace.TraceInformation("END-> UserNameExist()", tracelevel);
            }

            return userExist;
        }

        public static bool isOn(ref string mask, PermissionsTypes permission)
        {
            // The mask is a string of '0' and '1' characters indexed by the permission's numeric
            // value. For example, a permission whose value is 2 checks mask[2], so "0010" gives
            // true. A mask shorter than that index throws IndexOutOfRangeException.
            return mask[(int)permission] == '1';
        }

        /// <summary>
        /// Tests the same permission in both masks and combines the two results. For example, with
        /// mask on and mask2 off, OR gives true, AND false, NAND true, NOR false and XOR true.
        /// Neither mask is modified despite being passed by ref.
        /// </summary>
        public static bool isOn(ref string mask, ref string mask2, PermissionOperatorTypes PermissionOperator, PermissionsTypes permission)
        {
            bool isOperatorValid = false;
            bool isMask1TypeOn = isOn(ref mask, permission);
            bool isMask2TypeOn = isOn(ref mask2, permission);

            // An operator value not listed below leaves the result false.
            switch (PermissionOperator)
            {
                case PermissionOperatorTypes.OR:
                    isOperatorValid = (isMask1TypeOn) ? true : isMask2TypeOn;
                    break;
                case PermissionOperatorTypes.AND:
                    isOperatorValid = (!isMask1TypeOn) ? false : isMask2TypeOn;
                    break;
                case PermissionOperatorTypes.NAND:
                    isOperatorValid = !(isMask1TypeOn && isMask2TypeOn);
                    break;
                case PermissionOperatorTypes.NOR:
                    isOperatorValid = ((!isMask1TypeOn) && (!isMask2TypeOn));
                    break;
                case PermissionOperatorTypes.XOR:
                    isOperatorValid = (isMask1TypeOn ^ isMask2TypeOn);
                    break;
            }

            return isOperatorValid;
        }

        #endregion

        /// <summary>
        /// Loads the site general settings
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
                    RootFolder = Connection.ISite.GetRootFolder();
                    // The server's numeric ID is cast straight to the enum without a range check.
                    AuthenticationManagerIdentifier = (AuthenticationManagerIdentifierTypes)Connection.ISite.GetAuthManagerID();

                    // Runs while the site is still selected and the connection is open.
                    LoadConnectionSettings();    
                } 
                else
                {
                    // Unlike most methods here, an unknown site is an error: an
                    // ApplicationException is thrown, and Close still runs in the finally block.
                    throw new ApplicationException("User not found");
                }


            }
            finally
            {
                // release everything
                Close();
            }

            Trace.Unindent();
            Trace.TraceInformation("END-> LoadGeneralSettings from EFT Server");

        }

        /// <summary>
        /// Loads the interface
        /// </summary>
        /// <returns></returns>
        private bool LoadInterface()
        {
            bool isLoaded = false;

            Connect();

            try
            {
                // A non-empty Name wins over _ID. SiteExist is checked first, so an unknown name
                // returns false without calling GetISite.
                if (!string.IsNullOrEmpty(Name))
                {
                    if (Connection.SiteExist(Name))
                    {
                        Connection.ISite = Connection.GetISite(Name);
                        isLoaded = (Connection.ISite != null) ? true : false;
                    }
                }
                else
                {
                    try
                    {
                        // Any exception from the ID lookup is swallowed. Success is judged only by
                        // whether Connection.ISite is non-null afterwards.
                        Connection.ISite = Connection.GetISiteByID(_ID);
                    }
                    catch { }
                    isLoaded = (Connection.ISite != null) ? true : false;
                }
            }
            finally
            {
                Close();
            }
            return isLoaded;
        }

        #region IEFTObject Members

        /// <summary>
        /// Determines whether a site exists or not.
        /// Only site name is taken into consideration
        /// </summary>
        /// <returns></returns>
        public bool Exist()
        {
            // When Name is empty, the ID decides the answer rather than the name.
            return (LoadInterface());
        }

        /// <summary>
        /// Loads site settings
        /// </summary>
        public void Load()
        {
            Trace.TraceInformation("START-> Load from EFT Server");
            Trace.Indent();
            // Load only adds trace markers and indentation around LoadGeneralSettings, so it
            // throws whenever that method does.
            LoadGeneralSettings();
            Trace.Unindent();
            Trace.TraceInformation("END-> Load from EFT Server");
        }

        #endregion
    }
}
