/*
 * Keeps a Site object and its site on EFT Server in step through the connection's ISite and ISites
 * interfaces. Each public method calls Connect, then asks LoadInterface whether the site can be
 * loaded into Connection.ISite, and calls Close in a finally block, so the connection is released
 * even when a call throws. LoadConnectionSettings copies the server's values into this object.
 * Save writes them back, or adds the site when LoadInterface finds none. Delete removes the site.
 */
using System;
using System.Diagnostics;

namespace CaldaVel.EFTServices
{
    public partial class Site
    {
        /// <summary>
        /// Loads the site connection settings
        /// </summary>
        public void LoadConnectionSettings()
        {
            Connect();
            try
            {
                // When LoadInterface returns false, nothing is copied and nothing is thrown, so
                // the object keeps the values it already had; Delete throws in the same case.
                if (LoadInterface())
                {
                    _ID = Connection.ISite.ID;
                    Name = Connection.ISite.Name;
                    HomeIP = Connection.ISite.IP;
                    // Only one port is read back, so Ports becomes a one-element array even if it
                    // held several before.
                    Ports = new int[] { Connection.ISite.Port };
                    isAutoStart = Connection.ISite.AutoStart;
                    isHomeFolderCreated = Connection.ISite.CreateHomeFolder;
                    isFullPermGranted = Connection.ISite.FullPermissionsForHomeFolder;
                    // Any server state other than started maps to Offline.
                    State = Connection.ISite.IsStarted ? SiteStatus.Started : SiteStatus.Offline;
                }
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Saves the site, creating it where it does not exist
        /// </summary>
        public void Save()
        {
            Trace.TraceInformation("START-> Save Site on EFT Server");
            Connect();
            try
            {
                // Only the first port is sent, and a null or empty Ports gives 0; for example,
                // Ports {21, 990} saves port 21.
                int port = (Ports != null && Ports.Length > 0) ? Ports[0] : 0;
                // On this update path Name and ID are not written, so a changed Name is not sent
                // to the server.
                if (LoadInterface())
                {
                    // A null or empty RootFolder leaves the server's root folder as it is.
                    if (!String.IsNullOrEmpty(RootFolder)) Connection.ISite.SetRootFolder(RootFolder);
                    Connection.ISite.IP = HomeIP;
                    Connection.ISite.Port = port;
                    Connection.ISite.AutoStart = isAutoStart;
                    Connection.ISite.CreateHomeFolder = isHomeFolderCreated;
                    Connection.ISite.FullPermissionsForHomeFolder = isFullPermGranted;
                }
                else
                {
                    // Without a database configuration, AddEx gets an empty configuration string
                    // and false for password encryption.
                    IAuthenticationManagerDatabaseConfiguration database = AuthenticationManagerDatabaseConfiguration;
                    Connection.ISite = Connection.ISites.AddEx(Name, RootFolder, (int)AuthenticationManagerIdentifier,
                        database != null ? database.GetConfigurationString() : "", database != null && database.useEncryptPasswords(),
                        HomeIP, port, isHomeFolderCreated, isFullPermGranted, isAutoStart);
                    // The server-assigned ID of the new site is kept in _ID.
                    _ID = Connection.ISite.ID;
                }

                // This runs on both paths, so every save also starts or stops the site to match
                // State; any state other than Started stops it.
                if (State == SiteStatus.Started) Connection.ISite.Start();
                else Connection.ISite.Stop();
            }
            finally
            {
                Close();
            }
            Trace.TraceInformation("END-> Save Site on EFT Server");
        }

        /// <summary>
        /// Deletes the site from EFT Server
        /// </summary>
        public void Delete()
        {
            Connect();
            try
            {
                if (LoadInterface())
                {
                    // The site is removed by the ID of the loaded interface, not by _ID, and the
                    // reference is then cleared.
                    Connection.ISites.Remove(Connection.ISite.ID);
                    Connection.ISite = null;
                }
                else
                {
                    // This is thrown inside the try block, so Close still runs before the
                    // exception leaves the method.
                    throw new ApplicationException("Site not found");
                }
            }
            finally
            {
                Close();
            }
        }
    }
}
