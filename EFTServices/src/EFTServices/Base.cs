/*
 * Base for service classes that talk to the EFT server through a ConnectionManager connection.
 * While useConfigurationFile is true, each getter re-reads its value from
 * EFTServerRemoteAdministration and overwrites its backing field, so assigned values are ignored.
 * The connection properties read that setting through AdminImpersonate, and AdminImpersonate gates
 * whether the username and password come from configuration. The Connect overloads switch off
 * configuration reading, when they take credentials, and open the connection; Close needs a prior
 * Connect.
 */
using System;
using CaldaVel.EFTAdhoc.Common;
using static CaldaVel.EFTAdhoc.Common.Configuration;

namespace CaldaVel.EFTServices
{
    public abstract class Base
    {   
        
        #region Properties

        private String _Host;
        private Int32 _Port;
        private String _AdminUsername;
        private String _AdminPassword;
        private Boolean _AdminImpersonate;

        protected Connection Connection;

        public String Host
        {
            // A null configured server becomes an empty string; with configuration reading off,
            // the last assigned value (null by default) is returned.
            get
            {
                if (useConfigurationFile == true)
                {
                    if (EFTServerRemoteAdministration.Server != null)
                    {
                        _Host = EFTServerRemoteAdministration.Server;
                    }
                    else
                    {
                        _Host = "";
                    }      
                }
                return _Host;
            }
            set { _Host = value; }
        }

        private Boolean _useConfigurationFile = true;

        public Boolean useConfigurationFile
        {
            get { return _useConfigurationFile; }
            set { _useConfigurationFile = value; }
        }
        public Int32 Port
        {
            get
            {
                // A configured port of 0 is treated as unset, so the field keeps its earlier value
                // (0 by default).
                if (useConfigurationFile == true && EFTServerRemoteAdministration.Port != 0)
                {
                    _Port = EFTServerRemoteAdministration.Port;
                }
                return _Port;
            }
            set { _Port = value; }
        }

        public Boolean AdminImpersonate
        {
            get
            {
                if (useConfigurationFile == true)
                {
                    _AdminImpersonate = EFTServerRemoteAdministration.UseImpersonation;
                }
                return _AdminImpersonate;
            }
            set { _AdminImpersonate = value; }
        }

        public String AdminUsername
        {
            get
            {
                // Credentials come from configuration only when impersonation is on; otherwise the
                // getter returns the assigned field, which is null unless set.
                if (useConfigurationFile == true && AdminImpersonate == true)
                {
                    if (EFTServerRemoteAdministration.AdminUsername != null)
                    {
                        _AdminUsername = EFTServerRemoteAdministration.AdminUsername;
                    }
                    else
                    {
                        _AdminUsername = "";
                    }
                }
                return _AdminUsername;
            }
            set { _AdminUsername = value; }
        }

        public String AdminPassword
        {
            get
            {
                if (useConfigurationFile == true && AdminImpersonate == true)
                {
                    if (EFTServerRemoteAdministration.AdminPassword != null)
                    {                     
                        // The stored configuration value is passed through GlobalFunction.Decode64
                        // before use.
                        _AdminPassword = GlobalFunction.Decode64(EFTServerRemoteAdministration.AdminPassword);
                    }
                    else
                    {
                        _AdminPassword = "";
                    }
                }
                return _AdminPassword;
            }
            set { _AdminPassword = value; }
        }
        #endregion

        #region Constructors and finalizers

        protected Base()
        {
        }

        #endregion

        #region Methods

        protected void Connect()
        {
            Connection = ConnectionManager.getConnection(Host, Port, AdminUsername, AdminPassword);
        }

        protected void Connect(String username, String password)
        {
            // keep the configured server, with these credentials
            Host = Host;
            // These self-assignments, including Host = Host above, read the configured values
            // while useConfigurationFile is still true and store them in the fields. They must run
            // before the flag is cleared, or the connection would use empty or default fields.
            Port = Port;
            // With configuration reading off and impersonation on, the credential getters return
            // the values assigned next.
            useConfigurationFile = false;
            AdminImpersonate = true;
            AdminUsername = username;
            AdminPassword = password;
            Connection = ConnectionManager.getConnection(Host, Port, AdminUsername, AdminPassword);
        }

        protected void Connect(String host, Int32 port, String username, String password)
        {
            // The flag is cleared first, so the host and port passed in are not replaced by
            // configuration when the getters run.
            useConfigurationFile = false;
            AdminImpersonate = true;
            Host = host;
            Port = port;
            AdminUsername = username;
            AdminPassword = password;
            Connection = ConnectionManager.getConnection(Host, Port, AdminUsername, AdminPassword);
        }

        /// <summary>
        /// Connection is only set by a Connect overload, so calling Close beforehand throws a
        /// NullReferenceException.
        /// </summary>
        protected void Close()
        {
            Connection.Close();
        }  

        #endregion
    }
}
