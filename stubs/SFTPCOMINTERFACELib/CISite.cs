// Stand-in for EFT Server's COM API (SFTPCOMINTERFACELib): a site with its users, settings levels,
// permission groups, permissions and folders, kept in memory. Physical folders are real folders under the
// site's root folder; a virtual folder maps a VFS path onto another physical path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SFTPCOMINTERFACELib
{
    public class CISite : ICISite
    {
        private readonly StringComparer m_names = StringComparer.OrdinalIgnoreCase;
        private readonly List<CIClientSettings> m_levels = new List<CIClientSettings>();
        private readonly Dictionary<string, CIClientSettings> m_users;
        private readonly Dictionary<string, HashSet<string>> m_groups;
        private readonly Dictionary<string, string> m_virtualFolders;
        private string m_rootFolder;
        private readonly int m_authManagerID;

        internal readonly List<Permission> Permissions = new List<Permission>();

        internal CISite(int id, string name, string rootFolder, int authManagerID)
        {
            ID = id;
            Name = name;
            m_rootFolder = rootFolder;
            m_authManagerID = authManagerID;
            m_users = new Dictionary<string, CIClientSettings>(m_names);
            m_groups = new Dictionary<string, HashSet<string>>(m_names);
            m_virtualFolders = new Dictionary<string, string>(m_names);
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public int IP { get; set; }
        public int Port { get; set; }
        public bool AutoStart { get; set; }
        public bool CreateHomeFolder { get; set; }
        public bool FullPermissionsForHomeFolder { get; set; }
        public bool IsStarted { get; private set; }
        /// <summary>
        /// Start and Stop only set IsStarted and open or close no listener, unlike a real site,
        /// which starts or stops serving connections.
        /// </summary>
        public void Start() { IsStarted = true; }
        public void Stop() { IsStarted = false; }

        public string GetRootFolder() { return m_rootFolder; }
        public void SetRootFolder(string rootFolder) { m_rootFolder = rootFolder; }
        public int GetAuthManagerID() { return m_authManagerID; }

        public object GetUsers() { return m_users.Keys.Cast<object>().ToArray(); }

        public object GetSettingsLevels() { return m_levels.Select(l => (object)l.Name).ToArray(); }

        public object GetSettingsLevelUsers(string settingsLevel)
        {
            CIClientSettings level = GetSettingsLevelSettings(settingsLevel);
            return m_users.Values.Where(u => u.Level == level).Select(u => (object)u.Name).ToArray();
        }

        public void CreateUser(string userName, string password, int passwordType, string description, SFTPAdvBool forcePasswordChange)
        {
            CreateUserEx(userName, password, passwordType, description, "", false, false, "", forcePasswordChange);
        }

        public void CreateUserEx(string userName, string password, int passwordType, string description, string fullName,
            bool createHomeFolder, bool fullPermissionsForHomeFolder, string settingsLevel, SFTPAdvBool forcePasswordChange)
        {
            if (string.IsNullOrEmpty(userName) || m_users.ContainsKey(userName)) throw new ApplicationException("Could not create user " + userName);
            CIClientSettings level = string.IsNullOrEmpty(settingsLevel) ? m_levels.FirstOrDefault() : GetSettingsLevelSettings(settingsLevel);
            var user = new CIClientSettings(userName, level)
            {
                Password = password, PasswordType = passwordType, FullName = fullName ?? "", MustChangePassword = forcePasswordChange == SFTPAdvBool.SFTP_TRUE
            };
            user.SetDescription(description);
            m_users[userName] = user;
            if (createHomeFolder)
            {
                string home = user.GetHomeDirString();
                home = home.EndsWith("/") ? home + userName : home;
                user.SetHomeDirString(home);
                CreatePhysicalFolder(home);
                if (fullPermissionsForHomeFolder)
                {
                    Permission full = GetBlankPermission(home, userName);
                    full.FileUpload = full.FileDownload = full.FileAppend = full.FileDelete = full.FileRename = true;
                    full.DirCreate = full.DirDelete = full.DirList = full.DirShowInList = full.DirShowHidden = full.DirShowReadOnly = true;
                    SetPermission(full, false);
                }
            }
        }

        public void RemoveUser(string userName)
        {
            if (!m_users.Remove(userName)) throw new ApplicationException(Errors.NotInPermissionsTree);
            foreach (HashSet<string> members in m_groups.Values) members.Remove(userName);
            Permissions.RemoveAll(p => m_names.Equals(p.Client, userName));
        }

        /// <summary>A new random password of 12 characters with upper and lower case letters, digits and a symbol.</summary>
        public string CreateComplexPasswordEx(string userName, string settingsLevel)
        {
            // userName and settingsLevel are ignored, so every password has this fixed shape
            // instead of following the settings level's complexity rules as the real server does.
            string[] classes = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!#$%*+-=?@" };
            var random = new byte[12];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            var password = new char[random.Length];
            for (int i = 0; i < password.Length; i++)
            {
                string pool = classes[i < classes.Length ? i : random[i] % 3];
                password[i] = pool[random[i] % pool.Length];
            }
            return new string(password.OrderBy(c => Guid.NewGuid()).ToArray());
        }

        public bool ValidatePassword(string userName, string password)
        {
            CIClientSettings user;
            return m_users.TryGetValue(userName ?? "", out user) && user.Password == password;
        }

        public void ChangeUserPassword(string userName, string password, int passwordType)
        {
            CIClientSettings user = GetUserSettings(userName);
            user.Password = password;
            user.PasswordType = passwordType;
        }

        public CIClientSettings GetUserSettings(string userName)
        {
            CIClientSettings user;
            if (!m_users.TryGetValue(userName ?? "", out user)) throw new ApplicationException(Errors.NotInPermissionsTree);
            return user;
        }

        public CIClientSettings GetSettingsLevelSettings(string settingsLevel)
        {
            CIClientSettings level = m_levels.FirstOrDefault(l => m_names.Equals(l.Name, settingsLevel));
            if (level == null) throw new ApplicationException(Errors.NotInPermissionsTree);
            return level;
        }

        public void CreateSettingsLevel(string name, string description)
        {
            if (string.IsNullOrEmpty(name) || m_levels.Any(l => m_names.Equals(l.Name, name)))
                throw new ApplicationException("Could not create settings level " + name);
            var level = new CIClientSettings(name, null);
            level.SetDescription(description);
            m_levels.Add(level);
        }

        public void RemoveSettingsLevel(string name)
        {
            CIClientSettings level = GetSettingsLevelSettings(name);
            if (m_users.Values.Any(u => u.Level == level)) throw new ApplicationException("The settings level " + name + " still has users");
            m_levels.Remove(level);
        }

        public void RenameSettingsLevel(string oldName, string newName)
        {
            CIClientSettings level = GetSettingsLevelSettings(oldName);
            if (m_levels.Any(l => l != level && m_names.Equals(l.Name, newName))) throw new ApplicationException("Settings level " + newName + " exists");
            level.Name = newName;
        }

        public void MoveUserToSettingsLevel(string userName, string settingsLevel)
        {
            GetUserSettings(userName).Level = GetSettingsLevelSettings(settingsLevel);
        }

        public void CreatePermissionGroup(string group)
        {
            if (m_groups.ContainsKey(group)) throw new ApplicationException("Group " + group + " exists");
            m_groups[group] = new HashSet<string>(m_names);
        }

        public void AddUserToPermissionGroup(string userName, string group)
        {
            GetUserSettings(userName);
            Group(group).Add(userName);
        }

        public void RemoveUserFromPermissionGroup(string userName, string group)
        {
            if (!Group(group).Remove(userName)) throw new ApplicationException(Errors.NotInPermissionsTree);
        }

        public Permission GetBlankPermission(string folder, string client)
        {
            if (!m_users.ContainsKey(client ?? "") && !m_groups.ContainsKey(client ?? "")) throw new ApplicationException(Errors.NotInPermissionsTree);
            GetFolderList(folder);
            return new Permission { Folder = folder, Client = client, IsGroup = m_groups.ContainsKey(client), InheritedFrom = "" };
        }

        public void SetPermission(Permission permission, bool removeOtherPermissions)
        {
            Permissions.RemoveAll(p => SameFolder(p.Folder, permission.Folder) && (removeOtherPermissions || m_names.Equals(p.Client, permission.Client)));
            Permissions.Add(permission);
        }

        public void CreateVirtualFolder(string folderName, string targetPath)
        {
            Directory.CreateDirectory(targetPath);
            m_virtualFolders[Normalize(folderName)] = targetPath;
        }

        public void CreatePhysicalFolder(string folder) { Directory.CreateDirectory(GetPhysicalPath(folder)); }

        public string GetPhysicalPath(string virtualFolder)
        {
            string path = Normalize(virtualFolder);
            foreach (KeyValuePair<string, string> mapping in m_virtualFolders.OrderByDescending(m => m.Key.Length))
                if (m_names.Equals(path, mapping.Key) || path.StartsWith(mapping.Key + "/", StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(mapping.Value, path.Substring(mapping.Key.Length).TrimStart('/'));
            return Path.Combine(m_rootFolder, path.TrimStart('/'));
        }

        public object GetFolderList(string virtualFolder)
        {
            string physical = GetPhysicalPath(virtualFolder);
            if (!Directory.Exists(physical)) throw new ApplicationException(Errors.FolderNotFound);
            return Directory.GetDirectories(physical).Select(d => (object)Path.GetFileName(d)).ToArray();
        }

        public void RemoveFolder(string virtualFolder)
        {
            if (m_virtualFolders.Remove(Normalize(virtualFolder))) return;
            GetFolderList(virtualFolder);
            Directory.Delete(GetPhysicalPath(virtualFolder), true);
            Permissions.RemoveAll(p => SameFolder(p.Folder, virtualFolder));
        }

        private HashSet<string> Group(string group)
        {
            HashSet<string> members;
            if (!m_groups.TryGetValue(group ?? "", out members)) throw new ApplicationException(Errors.NotInPermissionsTree);
            return members;
        }

        private static string Normalize(string virtualFolder)
        {
            return "/" + (virtualFolder ?? "").Replace('\\', '/').Trim('/');
        }

        private bool SameFolder(string a, string b) { return m_names.Equals(Normalize(a), Normalize(b)); }
    }
}
