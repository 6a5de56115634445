// Stand-in for EFT Server's COM API (SFTPCOMINTERFACELib): the server, its site list and its ARM auditor.
// One server state per process, read from the XML definition named by the environment variable
// EFT_SERVER_DEFINITION, else by the appSetting "EFTServerDefinition", else eftserver.xml beside this assembly.
// Relative root folders are taken from the definition's folder; ARM rows are appended to <definition>.arm.log.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SFTPCOMINTERFACELib
{
    internal class ServerState
    {
        private static ServerState ms_instance;

        internal string Host, AdminUsername, AdminPassword, ArmLog, Folder;
        internal int Port;
        internal bool EnableARM;
        internal readonly List<CISite> Sites = new List<CISite>();

        internal static ServerState Instance
        {
            get
            {
                lock (typeof(ServerState))
                {
                    // The definition is read once, on first use, and kept for the whole process,
                    // so later edits to the file are not seen.
                    return ms_instance ?? (ms_instance = Load(
                        Environment.GetEnvironmentVariable("EFT_SERVER_DEFINITION")
                        ?? ConfigurationManager.AppSettings["EFTServerDefinition"]
                        ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eftserver.xml")));
                }
            }
        }

        private static ServerState Load(string definition)
        {
            definition = Path.GetFullPath(definition);
            XElement root = XDocument.Load(definition).Root;
            var state = new ServerState
            {
                Host = (string)root.Attribute("host"),
                Port = (int)root.Attribute("port"),
                AdminUsername = (string)root.Attribute("adminUsername"),
                AdminPassword = (string)root.Attribute("adminPassword"),
                EnableARM = (bool)root.Attribute("arm"),
                ArmLog = Path.ChangeExtension(definition, ".arm.log"),
                Folder = Path.GetDirectoryName(definition)
            };
            foreach (XElement site in root.Elements("site"))
            {
                var added = state.AddSite((int)site.Attribute("id"), (string)site.Attribute("name"), (string)site.Attribute("rootFolder"),
                    (int?)site.Attribute("authManagerID") ?? 0, (int?)site.Attribute("ip") ?? 0, (int?)site.Attribute("port") ?? 21,
                    (bool?)site.Attribute("autoStart") ?? true);
                foreach (XElement level in site.Elements("settingsLevel"))
                {
                    added.CreateSettingsLevel((string)level.Attribute("name"), (string)level.Attribute("description") ?? "");
                    CIClientSettings settings = added.GetSettingsLevelSettings((string)level.Attribute("name"));
                    foreach (XAttribute setting in level.Attributes().Where(a => a.Name != "name" && a.Name != "description"))
                    {
                        if (setting.Name == "homeFolder") settings.SetHomeDirString(setting.Value);
                        else settings.SetFlag(setting.Name.LocalName, (bool)setting ? SFTPAdvBool.SFTP_TRUE : SFTPAdvBool.SFTP_FALSE);
                    }
                }
            }
            return state;
        }

        internal CISite AddSite(int id, string name, string rootFolder, int authManagerID, int ip, int port, bool autoStart)
        {
            var site = new CISite(id, name, Path.GetFullPath(Path.Combine(Folder, rootFolder)), authManagerID)
            {
                IP = ip, Port = port, AutoStart = autoStart
            };
            if (autoStart) site.Start();
            Directory.CreateDirectory(site.GetRootFolder());
            lock (Sites) Sites.Add(site);
            return site;
        }
    }

    public class CIServerClass : ICIServer
    {
        private ServerState m_state;

        public void Connect(string host, int port, string username, string password)
        {
            ServerState state = ServerState.Instance;
            // This only compares the arguments with the definition and opens no connection, unlike
            // the real COM API, which connects to a running EFT Server's administration port.
            if (host != state.Host || port != state.Port)
                throw new ApplicationException("Could not connect to EFT Server at " + host + ":" + port);
            if (username != state.AdminUsername || password != state.AdminPassword)
                throw new ApplicationException("The administrator login " + username + " was refused");
            m_state = state;
        }

        public void Close() { m_state = null; }

        /// <summary>
        /// This only checks that Connect has run and reloads nothing, unlike the real server, which
        /// fetches its current settings.
        /// </summary>
        public void RefreshSettings() { State(); }

        public CISites Sites() { return new CISites(State()); }

        public CIAudit Auditor() { return new CIAudit(State()); }

        public bool EnableARM
        {
            get { return State().EnableARM; }
            set { State().EnableARM = value; }
        }

        private ServerState State()
        {
            if (m_state == null) throw new ApplicationException("Not connected to EFT Server");
            return m_state;
        }
    }

    public class CISites : ICISites
    {
        private readonly ServerState m_state;

        internal CISites(ServerState state) { m_state = state; }

        public int Count() { lock (m_state.Sites) return m_state.Sites.Count; }

        public CISite Item(int index) { lock (m_state.Sites) return m_state.Sites[index]; }

        public CISite SiteByID(int id) { lock (m_state.Sites) return m_state.Sites.FirstOrDefault(s => s.ID == id); }

        /// <summary>
        /// authManagerConfiguration and useEncryptedPasswords are ignored here, unlike the real
        /// server, which configures the new site's authentication with them.
        /// </summary>
        public CISite AddEx(string name, string rootFolder, int authManagerID, string authManagerConfiguration, bool useEncryptedPasswords,
            int ip, int port, bool createHomeFolder, bool fullPermissionsForHomeFolder, bool autoStart)
        {
            int id;
            lock (m_state.Sites) id = m_state.Sites.Select(s => s.ID).DefaultIfEmpty(0).Max() + 1;
            CISite site = m_state.AddSite(id, name, rootFolder, authManagerID, ip, port, autoStart);
            site.CreateHomeFolder = createHomeFolder;
            site.FullPermissionsForHomeFolder = fullPermissionsForHomeFolder;
            return site;
        }

        public void Remove(int id)
        {
            lock (m_state.Sites)
                if (m_state.Sites.RemoveAll(s => s.ID == id) == 0) throw new ApplicationException("Site not found");
        }
    }

    /// <summary>ARM audit: each call appends one tab-separated row to the ARM log file.</summary>
    public class CIAudit : ICIAudit
    {
        private readonly ServerState m_state;

        internal CIAudit(ServerState state) { m_state = state; }

        public void AuditSATTransaction(string from, string subject, string body, string tempUserName, string tempPassword,
            string siteName, int expireDays, string transactionID, string reserved1, string reserved2)
        {
            Append("SATTransaction", transactionID, from, subject, body, tempUserName, tempPassword, siteName, expireDays.ToString());
        }

        public void AuditSATFile(string fileName, long fileSize, string transactionID)
        {
            Append("SATFile", transactionID, fileName, fileSize.ToString());
        }

        public void AuditSATEmail(string email, int emailType, string transactionID)
        {
            Append("SATEmail", transactionID, email, emailType.ToString());
        }

        private void Append(params string[] fields)
        {
            string row = string.Join("\t", fields.Select(f => (f ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ")));
            lock (m_state) File.AppendAllText(m_state.ArmLog, row + Environment.NewLine);
        }
    }
}
