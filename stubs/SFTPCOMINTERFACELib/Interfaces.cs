// Stand-in for EFT Server's COM API (SFTPCOMINTERFACELib), which can't be had here. EFT Server is a host
// program: this plain stand-in holds only the members that the project calls, over one in-memory server per
// process defined by an XML file (see ServerState.cs). Nothing here is EFT Server's own code.
using System;

namespace SFTPCOMINTERFACELib
{
    /// <summary>A setting that is true, false, or inherited from the settings level above.</summary>
    public enum SFTPAdvBool
    {
        SFTP_FALSE = 0,
        SFTP_TRUE = 1,
        SFTP_INHERITED = -1,
        ADV_FALSE = SFTP_FALSE,
        ADV_TRUE = SFTP_TRUE,
        abInherited = SFTP_INHERITED
    }

    public interface ICIServer
    {
        void Connect(string host, int port, string username, string password);
        void Close();
        void RefreshSettings();
        CISites Sites();
        CIAudit Auditor();
        bool EnableARM { get; set; }
    }

    public interface ICISites
    {
        int Count();
        CISite Item(int index);
        CISite SiteByID(int id);
        CISite AddEx(string name, string rootFolder, int authManagerID, string authManagerConfiguration, bool useEncryptedPasswords,
            int ip, int port, bool createHomeFolder, bool fullPermissionsForHomeFolder, bool autoStart);
        void Remove(int id);
    }

    public interface ICISite
    {
        int ID { get; }
        string Name { get; }
        int IP { get; set; }
        int Port { get; set; }
        bool AutoStart { get; set; }
        bool CreateHomeFolder { get; set; }
        bool FullPermissionsForHomeFolder { get; set; }
        bool IsStarted { get; }
        void Start();
        void Stop();
        string GetRootFolder();
        void SetRootFolder(string rootFolder);
        int GetAuthManagerID();
        object GetUsers();
        object GetSettingsLevels();
        object GetSettingsLevelUsers(string settingsLevel);
        void CreateUser(string userName, string password, int passwordType, string description, SFTPAdvBool forcePasswordChange);
        void CreateUserEx(string userName, string password, int passwordType, string description, string fullName,
            bool createHomeFolder, bool fullPermissionsForHomeFolder, string settingsLevel, SFTPAdvBool forcePasswordChange);
        void RemoveUser(string userName);
        string CreateComplexPasswordEx(string userName, string settingsLevel);
        bool ValidatePassword(string userName, string password);
        void ChangeUserPassword(string userName, string password, int passwordType);
        CIClientSettings GetUserSettings(string userName);
        CIClientSettings GetSettingsLevelSettings(string settingsLevel);
        void CreateSettingsLevel(string name, string description);
        void RemoveSettingsLevel(string name);
        void RenameSettingsLevel(string oldName, string newName);
        void MoveUserToSettingsLevel(string userName, string settingsLevel);
        void CreatePermissionGroup(string group);
        void AddUserToPermissionGroup(string userName, string group);
        void RemoveUserFromPermissionGroup(string userName, string group);
        Permission GetBlankPermission(string folder, string client);
        void SetPermission(Permission permission, bool removeOtherPermissions);
        void CreateVirtualFolder(string folderName, string targetPath);
        void CreatePhysicalFolder(string folder);
        string GetPhysicalPath(string virtualFolder);
        object GetFolderList(string virtualFolder);
        void RemoveFolder(string virtualFolder);
    }

    public interface ICIClientSettings
    {
        string FullName { get; set; }
        string Email { get; set; }
        string Custom1 { get; set; }
        string Custom2 { get; set; }
        string Custom3 { get; set; }
        string GetDescription();
        void SetDescription(string description);
        bool GetExpirationDate(out object expirationDate);
        void SetExpirationDate(ref object expirationDate, bool expires);
        string GetHomeDirString();
        void SetHomeDirString(string homeDir);
        void ForcePasswordChange();
        bool GetEnableAccount(out object inherited);
        void SetEnableAccount(SFTPAdvBool value);
        bool GetHomeDir(out object inherited);
        void SetHomeDir(SFTPAdvBool value);
        bool GetHomeDirIsRoot(out object inherited);
        void SetHomeDirIsRoot(SFTPAdvBool value);
        bool GetChangePwd(out object inherited);
        void SetChangePwd(SFTPAdvBool value);
        bool GetClearHTTP(out object inherited);
        void SetClearHTTP(SFTPAdvBool value);
        bool GetHTTPS(out object inherited);
        void SetHTTPS(SFTPAdvBool value);
        bool GetClearFTP(out object inherited);
        void SetClearFTP(SFTPAdvBool value);
        bool GetFTPS(out object inherited);
        void SetFTPS(SFTPAdvBool value);
        bool GetSFTP(out object inherited);
        void SetSFTP(SFTPAdvBool value);
        bool GetAppletEnabled(out object inherited);
        void SetAppletEnabled(SFTPAdvBool value);
    }

    public interface ICIAudit
    {
        void AuditSATTransaction(string from, string subject, string body, string tempUserName, string tempPassword,
            string siteName, int expireDays, string transactionID, string reserved1, string reserved2);
        void AuditSATFile(string fileName, long fileSize, string transactionID);
        void AuditSATEmail(string email, int emailType, string transactionID);
    }

    public interface IPermission
    {
        string Client { get; set; }
        string Folder { get; set; }
        string InheritedFrom { get; set; }
        bool DirCreate { get; set; }
        bool DirDelete { get; set; }
        bool DirList { get; set; }
        bool DirShowHidden { get; set; }
        bool DirShowInList { get; set; }
        bool DirShowReadOnly { get; set; }
        bool FileAppend { get; set; }
        bool FileDelete { get; set; }
        bool FileDownload { get; set; }
        bool FileRename { get; set; }
        bool FileUpload { get; set; }
        bool IsGroup { get; set; }
        bool IsInherited { get; set; }
    }

    public class Permission : IPermission
    {
        public string Client { get; set; }
        public string Folder { get; set; }
        public string InheritedFrom { get; set; }
        public bool DirCreate { get; set; }
        public bool DirDelete { get; set; }
        public bool DirList { get; set; }
        public bool DirShowHidden { get; set; }
        public bool DirShowInList { get; set; }
        public bool DirShowReadOnly { get; set; }
        public bool FileAppend { get; set; }
        public bool FileDelete { get; set; }
        public bool FileDownload { get; set; }
        public bool FileRename { get; set; }
        public bool FileUpload { get; set; }
        public bool IsGroup { get; set; }
        public bool IsInherited { get; set; }
    }

    /// <summary>The error EFT Server reports for a name that is not in the permissions tree.</summary>
    internal static class Errors
    {
        internal const string NotInPermissionsTree = "Could not find the specified user/group in the permissions tree";
        internal const string FolderNotFound = "Failed to find specified folder in VFS";
    }
}
