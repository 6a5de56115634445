// Stand-in for EFT Server's COM API (SFTPCOMINTERFACELib): the settings of a user or of a settings level.
// A user's setting that is not set reads its settings level's (and is reported as inherited); a settings
// level's setting that is not set is false. Each GetX(out inherited) returns the value.
using System;
using System.Collections.Generic;

namespace SFTPCOMINTERFACELib
{
    public class CIClientSettings : ICIClientSettings
    {
        private readonly Dictionary<string, bool> m_flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private string m_description = "", m_homeDir;
        private bool m_expires;
        private DateTime m_expirationDate;

        internal string Name, Password;
        internal int PasswordType;
        internal bool MustChangePassword;
        internal CIClientSettings Level;

        internal CIClientSettings(string name, CIClientSettings level)
        {
            Name = name;
            Level = level;
            FullName = Email = Custom1 = Custom2 = Custom3 = "";
        }

        public string FullName { get; set; }
        public string Email { get; set; }
        public string Custom1 { get; set; }
        public string Custom2 { get; set; }
        public string Custom3 { get; set; }

        public string GetDescription() { return m_description; }
        public void SetDescription(string description) { m_description = description ?? ""; }

        public bool GetExpirationDate(out object expirationDate)
        {
            expirationDate = m_expirationDate;
            return m_expires;
        }

        public void SetExpirationDate(ref object expirationDate, bool expires)
        {
            m_expirationDate = Convert.ToDateTime(expirationDate);
            m_expires = expires;
        }

        public string GetHomeDirString() { return m_homeDir ?? (Level != null ? Level.GetHomeDirString() : ""); }
        public void SetHomeDirString(string homeDir) { m_homeDir = homeDir; }

        public void ForcePasswordChange() { MustChangePassword = true; }

        public bool GetEnableAccount(out object inherited) { return GetFlag("EnableAccount", out inherited); }
        public void SetEnableAccount(SFTPAdvBool value) { SetFlag("EnableAccount", value); }
        public bool GetHomeDir(out object inherited) { return GetFlag("HomeDir", out inherited); }
        public void SetHomeDir(SFTPAdvBool value) { SetFlag("HomeDir", value); }
        public bool GetHomeDirIsRoot(out object inherited) { return GetFlag("HomeDirIsRoot", out inherited); }
        public void SetHomeDirIsRoot(SFTPAdvBool value) { SetFlag("HomeDirIsRoot", value); }
        public bool GetChangePwd(out object inherited) { return GetFlag("ChangePwd", out inherited); }
        public void SetChangePwd(SFTPAdvBool value) { SetFlag("ChangePwd", value); }
        public bool GetClearHTTP(out object inherited) { return GetFlag("ClearHTTP", out inherited); }
        public void SetClearHTTP(SFTPAdvBool value) { SetFlag("ClearHTTP", value); }
        public bool GetHTTPS(out object inherited) { return GetFlag("HTTPS", out inherited); }
        public void SetHTTPS(SFTPAdvBool value) { SetFlag("HTTPS", value); }
        public bool GetClearFTP(out object inherited) { return GetFlag("ClearFTP", out inherited); }
        public void SetClearFTP(SFTPAdvBool value) { SetFlag("ClearFTP", value); }
        public bool GetFTPS(out object inherited) { return GetFlag("FTPS", out inherited); }
        public void SetFTPS(SFTPAdvBool value) { SetFlag("FTPS", value); }
        public bool GetSFTP(out object inherited) { return GetFlag("SFTP", out inherited); }
        public void SetSFTP(SFTPAdvBool value) { SetFlag("SFTP", value); }
        public bool GetAppletEnabled(out object inherited) { return GetFlag("AppletEnabled", out inherited); }
        public void SetAppletEnabled(SFTPAdvBool value) { SetFlag("AppletEnabled", value); }

        internal void SetFlag(string name, SFTPAdvBool value)
        {
            if (value == SFTPAdvBool.SFTP_INHERITED) m_flags.Remove(name);
            else m_flags[name] = value == SFTPAdvBool.SFTP_TRUE;
        }

        private bool GetFlag(string name, out object inherited)
        {
            bool value;
            inherited = !m_flags.TryGetValue(name, out value);
            object levelInherited;
            return (bool)inherited ? Level != null && Level.GetFlag(name, out levelInherited) : value;
        }
    }
}
