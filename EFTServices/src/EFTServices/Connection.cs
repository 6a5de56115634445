namespace CaldaVel.EFTServices
{
    using System;
    using SFTPCOMINTERFACELib;

    /// <summary>
    /// Connection object is Wrapper of the EFT COM with additional features.
    /// Feature such as 
    /// - Locked_Out IP Address information
    /// - Get Site By Index
    /// - Get Site By ID
    /// - Get Site By Name
    /// - Get User by UserName
    /// </summary>
    public class Connection : IDisposable
    {
        private SFTPCOMINTERFACELib.CISites _Sites = null;

        ////> Object representing the Remote Administration Server 
        internal SFTPCOMINTERFACELib.ICIServer IServer;
        ////> ICISite object represent an EFT Server site
        public SFTPCOMINTERFACELib.ICISite ISite;

        ////> ICIClientSettings object represent user's settings
        public SFTPCOMINTERFACELib.ICIClientSettings IUserSetting;

        ////> ICIClientSettings represent settings template
        public SFTPCOMINTERFACELib.ICIClientSettings IUserSettingTemplate;

        ////> Permission Object of Object of the IUser
        public SFTPCOMINTERFACELib.Permission IPermission;



        ////> ICIAudit is EFT Audit log object
        public SFTPCOMINTERFACELib.ICIAudit IAuditor;

        ////> The Connection state
        internal ServerStateTypes _State;

        ////> Connection Lock Flag
        internal bool IsConnectionUsed;
        
        ////> Internal flag to mark time connection is used/unused
        ////  Flag record last used time by caller        
        internal DateTime LastUsedTime;

        ////> Internal flag to record connection info
        internal ConnectionInfo connectioninfo;

        /// <summary>
        /// Read from IServer on first use and cached for the life of this Connection. Later reads
        /// return the same collection without asking the server again.
        /// </summary>
        public SFTPCOMINTERFACELib.ICISites ISites
        {
            get
            {
                if (_Sites == null)
                {
                    _Sites = this.IServer.Sites();
                }
                return _Sites;
            }
        }


        /// <summary>
        /// Instantiate a new Connection Object
        /// </summary>
        public Connection()
        {
            // Each Connection owns its own COM server object. ConnectionManager's health check
            // closes and releases it; this class never does.
            this.IServer = new SFTPCOMINTERFACELib.CIServerClass();                      
        }

        /// <summary>
        /// Close connection
        /// </summary>
        public void Close()
        {
            // Close does not disconnect from the server. It marks this object free for the pool
            // and stamps the time that ConnectionManager's idle check counts from.
            this.IsConnectionUsed = false;
            this.LastUsedTime = DateTime.Now;
        }

        /// <summary>
        /// Connection State
        /// </summary>
        public ServerStateTypes State
        {
            get {
                return _State;
            }
        }

        /// <summary>
        /// Get Site from EFT Server by Index
        /// </summary>
        /// <param name="index">Site index</param>
        /// <returns>EFT Site</returns>
        public SFTPCOMINTERFACELib.CISite GetISite(int index)
        {
            // Valid indexes run from 0 to Count - 1. With three sites, index 3 throws.
            if (index <= this.ISites.Count() - 1)
            {
                // Settings are refreshed before the lookup so the item reflects the server's
                // current state.
                this.IServer.RefreshSettings();
                SFTPCOMINTERFACELib.CISite TargetISite = this.ISites.Item(index);

                System.Diagnostics.Trace.TraceWarning("Site found with index {0} on EFT Server", index);
                return TargetISite;
            }
            else
            {
                throw new ApplicationException("Index out of Range");
            }
        }

        /// <summary>
        /// Get site from EFT Server by ID
        /// </summary>
        /// <param name="ID">Site ID</param>
        /// <returns>EFT Site</returns>
        public SFTPCOMINTERFACELib.CISite GetISiteByID(int ID)
        {
            this.IServer.RefreshSettings();
            // A missing ID yields null here, and that is only traced. Callers must check the
            // result.
            SFTPCOMINTERFACELib.CISite TargetISite = this.ISites.SiteByID(ID);
            if (TargetISite == null)
            {
                System.Diagnostics.Trace.TraceWarning("   site not found with ID {0} on EFT Server", ID);
            }
            return TargetISite;
        }

        /// <summary>
        /// Search in EFT Server if the specified site (string) exists
        /// </summary>
        /// <param name="sitename">Site Name to search</param>
        /// <returns>true if found, false if not.</returns>
        public bool SiteExist(string sitename)
        {
            int index = GetSiteIndex(sitename);
            return !(index == -1);
        }

        /// <summary>
        /// Search the specified site (string) in EFT Server 
        /// and return as ICISite Object
        /// </summary>
        /// <param name="sitename">Site Name to search</param>
        /// <returns>EFT Site</returns>
        public SFTPCOMINTERFACELib.ICISite GetISite(string sitename)
        {            
            // ISite already assigned, returned this
            if (this.ISite != null && this.ISite.Name.ToLower() == sitename.ToLower())
                return this.ISite;

            // Search for site name
            int index = GetSiteIndex(sitename);

            if (index > -1)
            {
                // ICISite found?
                return this.GetISite(index);
            }

            // An unknown name is written to the trace. The caller only sees error code 10013.
            System.Diagnostics.Trace.TraceError("The site name {0} defined on the configuration file (web.config) can not be found on the EFT Server", sitename);
            throw new ApplicationException("An Internal error has occurred. Error Code 10013");
        }

        /// <summary>
        /// Get User settings from EFT Server based on their username
        /// named UserName
        /// </summary>
        /// <param name="UserName">User Name to search</param>
        /// <returns>ICIClientSettings if match found</returns>
        public SFTPCOMINTERFACELib.ICIClientSettings GetIUserSettings(string UserName)
        {
            if (!string.IsNullOrEmpty(UserName))
            {
                // ISite is whatever site this pooled Connection was last pointed at, possibly by
                // an earlier caller. The two-argument overload sets it first.
                if (this.ISite == null)
                    throw new ApplicationException("ISite has not been initialated.");

                // refresh first so you have current information
                this.IServer.RefreshSettings();
                return this.ISite.GetUserSettings(UserName);
            }
            else
            {
                throw new ApplicationException("UserName cannot be Empty of null");
            }
        }

        /// <summary>
        /// Get User settings from EFT Server based on their username
        /// and sitename
        /// </summary>
        /// <param name="sitename">Site Name</param>
        /// <param name="UserName">User Name</param>
        /// <returns>ICIClientSettings</returns>
        public SFTPCOMINTERFACELib.ICIClientSettings GetIUserSettings(string SiteName, string UserName)
        {
            if (!string.IsNullOrEmpty(SiteName))
            {
                // This overwrites ISite on a pooled Connection. The chosen site stays set for
                // whoever gets this object next.
                this.ISite = this.GetISite(SiteName);
                return this.GetIUserSettings(UserName);
            }
            else
            {
                throw new ApplicationException("SiteName cannot be Empty");
            }
        }

        /// <summary>
        /// Get User settings from current EFT Site  by their UserSettingTemplate
        /// </summary>
        /// <param name="UserSettingsTemplate">User Settings Template (Name)</param>
        /// <returns>ICIClientSettings</returns>
        public SFTPCOMINTERFACELib.ICIClientSettings GetISettingsTemplate(string UserSettingsTemplate)
        {
            if (!string.IsNullOrEmpty(UserSettingsTemplate))
            {
                if (this.ISite == null)
                    throw new ApplicationException("ISite has not been initialated.");

                this.IServer.RefreshSettings();
                return this.ISite.GetSettingsLevelSettings(UserSettingsTemplate);
            }
            else
            {
                throw new ApplicationException("UserName cannot be Empty of null");
            }
        }

        /// <summary>
        /// Get User settings from EFT Server by their sitename and UserSettingTemplate
        /// </summary>
        /// <param name="sitename">Site Name</param>
        /// <param name="UserSettingsTemplate">User Settings Template</param>
        /// <returns>ICIClientSettings</returns>
        public SFTPCOMINTERFACELib.ICIClientSettings GetISettingsTemplate(string SiteName, string UserSettingsTemplate)
        {
            if (!string.IsNullOrEmpty(SiteName))
            {
                this.ISite = this.GetISite(SiteName);
                return this.GetISettingsTemplate(UserSettingsTemplate);
            }
            else
            {
                throw new ApplicationException("SiteName cannot be Empty");
            }
        }


        /// <summary>
        /// Search SiteName and return its index
        /// </summary>
        /// <param name="sitename">SiteName</param>
        /// <returns>Returns the index of the EFT Site</returns>
        private int GetSiteIndex(string sitename)
        {
            // -1 means not found. It is also returned for a null or empty name, and SiteExist
            // relies on that.
            int SiteIndex = -1;

            if (!string.IsNullOrEmpty(sitename))
            {
                SFTPCOMINTERFACELib.CISite tISite;
                for (int index = 0; index <= this.ISites.Count() - 1; index++)
                {
                    tISite = this.ISites.Item(index);

                    // Lowercasing both sides makes the match case-insensitive under the current
                    // culture. The first matching site wins.
                    if (tISite.Name.ToLower() == sitename.ToLower())
                    {
                        SiteIndex = index;
                        break;
                    }
                }
            }

            return SiteIndex;
        }

        /// <summary>
        /// Get the Auditor
        /// </summary>
        /// <returns>the auditor</returns>
        public SFTPCOMINTERFACELib.CIAudit GetAuditor()
        {
            this.IServer.RefreshSettings();
            return this.IServer.Auditor();
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            // Dispose only hands the object back to the pool. The COM server stays connected until
            // the health check drops the connection.
            this.Close();
        }       
    }

    /// <summary>
    /// Internal structure to store EFT Server Connection info
    /// </summary>
    public struct ConnectionInfo
    {
        ////> Private variables
        string _Host;
        /// <summary>
        /// ConnectionManager reuses a pooled Connection only when Host, Port, AdminUsername and
        /// AdminPassword all equal the request. This is a mutable struct held in a field of
        /// Connection, so callers set its members in place. If that field became a property, those
        /// assignments would not compile.
        /// </summary>
        int _Port;
        string _AdminUsername;
        string _AdminPassword;

        /// <summary>
        /// EFT Host info
        /// </summary>
        public string Host
        {
            get { return _Host; }
            set { _Host = value; }
        }

        /// <summary>
        /// EFT Port info
        /// </summary>
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        /// <summary>
        /// EFT Username (for remote administration purpose) info
        /// </summary>
        public string AdminUsername
        {
            get { return _AdminUsername; }
            set { _AdminUsername = value; }
        }

        /// <summary>
        /// EFT Password (for remote administration purpose) info
        /// </summary>
        public string AdminPassword
        {
            get { return _AdminPassword; }
            set { _AdminPassword = value; }
        }

    }
}
