/*
 * Server-wide operations against the EFT connection inherited from Base: checking whether a site
 * exists, reading or toggling the ARM setting, listing sites, and writing SAT audit records. Each
 * member opens the connection with Connect, works through Connection, and calls Close in a finally
 * block. Every call is therefore its own round trip, and no member keeps a connection open after
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace CaldaVel.EFTServices
{
    class Server : Base
    {
        /// <summary>
        /// Sets useConfigurationFile to true; the other constructor lets the caller pick the value.
        /// </summary>
        public Server():
            base()
        {
            useConfigurationFile = true;
        }

        public Server(bool useConfigurationFile):
            base()
        {
            this.useConfigurationFile = useConfigurationFile;
        }

        public bool SiteExist(string SiteName)
        {
            bool doesSiteExist = false;
            Connect();

            try
            {
                doesSiteExist = Connection.SiteExist(SiteName);
            }
            finally
            {
                Close();
            }

            return doesSiteExist;
        }

        /// <summary>
        /// The getter and the setter each open their own connection, so reading and then writing
        /// the flag costs two connections.
        /// </summary>
        public bool IsARMEnabled
        {
            get
            {
                bool isEnabled = false;

                Connect();

                try
                {
                    isEnabled = Connection.IServer.EnableARM;
                }
                finally
                {
                    Close();
                }

                return isEnabled;
            }
            set
            {
                Connect();
                try
                {
                    Connection.IServer.EnableARM = value;
                }
                finally
                {
                    Close();
                }
            }
        }

        public List<Site> GetAllSites()
        {
            Trace.TraceInformation("START-> Load Sites from EFT Server");
            Trace.Indent();
            List<Site> allSites = new List<Site>();
            int startingIndex = 0;
            Connect();

            try
            {
                startingIndex = 0;

                // Indexes sites from 0 to Count() - 1, re-evaluating Count() on each pass. With no
                // sites the loop never runs and an empty list is returned.
                while (startingIndex <= Connection.ISites.Count() - 1)
                {
                    // Leaves Connection.ISite pointing at the last site listed.
                    Connection.ISite = Connection.ISites.Item(startingIndex);
                    // Each Site is built from its name only. Its settings stay unloaded until Load
                    // is called on it.
                    Site currentSite = new Site(Connection.ISite.Name);
                    allSites.Add(currentSite);
                    startingIndex++;
                }
            }
            finally
            {
                Close();
            }
            Trace.TraceInformation("{0} Site(s) on EFT Server", allSites.Count);
            Trace.Unindent();
            Trace.TraceInformation("END-> Load Sites from EFT Server");

            return allSites;
            
        }

        public void AuditSATTransaction(string TransactionID, string From, string Subject, string Body, string TempUserName, string TempPassword, string SiteName, int ExpireDays, string Reserved1, string Reserved2)
        {
            Connect();

            try
            {
                
                // The auditor is fetched only when Connection has none yet, then stored there for
                // reuse.
                if (Connection.IAuditor == null)
                {
                    Connection.IAuditor = Connection.IServer.Auditor();
                }

                // TransactionID comes first in this method's parameters but is passed after
                // ExpireDays to the auditor.
                Connection.IAuditor.AuditSATTransaction(From, Subject, Body, TempUserName, TempPassword, SiteName, ExpireDays, TransactionID, Reserved1, Reserved2);
            }
            finally
            {
                Close();
            }
        }

        public void AuditSATFile(string TransactionID, string FileName, long FileSize)
        {
            Connect();

            try
            {
                if (Connection.IAuditor == null)
                {
                    Connection.IAuditor = Connection.IServer.Auditor();
                }

                // Argument order differs from this method's own: the transaction ID is passed
                // last.
                Connection.IAuditor.AuditSATFile(FileName, FileSize, TransactionID);
            }
            finally
            {
                Close();
            }
        }

        public void AuditSATEmail(string TransactionID, string Email, int EmailType)
        {
            Connect();

            try
            {
                if (Connection.IAuditor == null)
                {
                    Connection.IAuditor = Connection.IServer.Auditor();
                }

                Connection.IAuditor.AuditSATEmail(Email, EmailType, TransactionID);
            }
            finally
            {
                Close();
            }
        }
    }
}
