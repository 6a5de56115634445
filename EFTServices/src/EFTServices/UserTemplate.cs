/*
 * Reads, writes, creates and removes one named settings template on an EFT site, and mirrors its
 * description, account, home-folder, password-change and per-protocol flags in local members.
 * Every public operation wraps its work in Connect and a finally Close. Each one first calls
 * LoadInterface, which finds the site and the template and stores their interfaces on Connection
 * for the reads or writes that follow. Load runs the general load and then the connection load,
 * and Save runs the general save and then the connection save. The saves create the template when
 * it is missing, while the loads, GetUserNames and Delete throw ApplicationException when it is
 * missing.
 */
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CaldaVel.EFTServices{
    /// <summary>
    /// SiteName, Description, HomeFolder, Connect, Close and Connection are not declared here, so
    /// they come from ClientSettings.
    /// </summary>
    public class UserTemplate : ClientSettings, IEFTObject{

        #region Properties
        public string Name { get; set; }
        public bool IsEnable { get; set; }
        public bool IsHomeFolderRoot { get; set; }
        public bool HasHomeFolder { get; set; }
        public bool AllowChangePassword { get; set; }
        /// <summary>
        /// A public field rather than a property, so the loaders can assign its members in place;
        /// every flag starts false.
        /// </summary>
        public TemplateConnectionsSettingsData ConnectionsSettings=new TemplateConnectionsSettingsData();

        #endregion
        #region Contructors
        /// <summary>
        /// Description and HomeFolder start empty. A save then writes an empty description to an
        /// existing template, but leaves its home folder string alone, because only a non-empty
        /// HomeFolder is sent.
        /// </summary>
        public UserTemplate(string SiteName, string Name) {

            this.SiteName = SiteName;
            this.Name = Name;
            useConfigurationFile = true;
            this.Description = "";
            this.HomeFolder = "";
        }

        #endregion
        #region Metodos

        /// <summary>
        /// Loads the interface.
        /// </summary>
        bool LoadInterface() {

            // Looks up the site, then the template by Name, and stores both on Connection; it
            // returns true only when the template interface is non-null.
            this.Connect();

            try {

                if (this.Connection.SiteExist(this.SiteName)) {

                    this.Connection.ISite = this.Connection.GetISite(this.SiteName);
                    this.Connection.IUserSettingTemplate = this.Connection.GetISettingsTemplate(this.Name);

                    return this.Connection.IUserSettingTemplate != null;
                }
                else {

                    // A missing site does not carry the template-not-found message, so this
                    // exception goes through the catch and reaches the caller.
                    throw new Exception("EFT Site ['" + this.SiteName + "'] not found.");
                }
            }
            catch (Exception ex) {

                // The server reports a missing template with this exact message. Turning it into
                // false lets the saves create the template and lets the other methods report it;
                // any other error is thrown again.
                if (ex.Message == "Could not find the specified user/group in the permissions tree") {

                    return false;
                }

                throw ex;
            }
            finally {

                // Runs on every path, including the true return; callers then use the interfaces
                // that stay set on Connection.
                this.Close();
            }
        }

        /// <summary>
        /// Requests and loads general settings from EFT Server.
        /// </summary>
        public void LoadGeneralSettings() {
            Trace.TraceInformation("START-> LoadGeneralSettings from EFT Server");
            Trace.Indent();
            // This Connect and the Close in the finally below wrap LoadInterface's own Connect and
            // Close pair.
            Connect();
            try {

                if (LoadInterface()) {

                    Description = Connection.IUserSettingTemplate.GetDescription();
                    // Each getter fills isinherited through an out parameter, and that value is
                    // not kept.
                    object isinherited;
                    IsEnable = Connection.IUserSettingTemplate.GetEnableAccount(out isinherited);
                    HasHomeFolder = Connection.IUserSettingTemplate.GetHomeDir(out isinherited);
                    HomeFolder = Connection.IUserSettingTemplate.GetHomeDirString();
                    IsHomeFolderRoot = Connection.IUserSettingTemplate.GetHomeDirIsRoot(out isinherited);
                    AllowChangePassword = Connection.IUserSettingTemplate.GetChangePwd(out isinherited);
                    
                    // Connection flags are read by a separate call that makes its own connection
                    // and template lookup.
                    LoadConnectionSettings();
                   
                }
                else {
                    throw new ApplicationException("User not found");
                }
                
            }
            finally {
                Close();
            }
            Trace.Unindent();
            Trace.TraceInformation("END-> LoadGeneralSettings from EFT Server");
        }

        /// <summary>
        /// Requests and loads connection settings from EFT Server.
        /// </summary>
        public void LoadConnectionSettings() {
            Trace.TraceInformation("START-> LoadConnectionSettings from EFT Server");
            Trace.Indent();

            Connect();
            try { 
                if (LoadInterface()) {

                    object isinherited;
                    // HTTP and FTP come from the Clear getters and WTC from the applet flag, each
                    // assigned straight into the struct field.
                    ConnectionsSettings.HTTP = Connection.IUserSettingTemplate.GetClearHTTP(out isinherited);
                    ConnectionsSettings.HTTPS = Connection.IUserSettingTemplate.GetHTTPS(out isinherited);
                    ConnectionsSettings.FTP = Connection.IUserSettingTemplate.GetClearFTP(out isinherited);
                    ConnectionsSettings.FTPS = Connection.IUserSettingTemplate.GetFTPS(out isinherited);
                    ConnectionsSettings.SFTP = Connection.IUserSettingTemplate.GetSFTP(out isinherited);
                    ConnectionsSettings.WTC = Connection.IUserSettingTemplate.GetAppletEnabled(out isinherited);


                }
                else {
                    throw new System.ApplicationException("User not found");
                }
            }
            finally {
                Close();
            }

            Trace.Unindent();
            Trace.TraceInformation("END-> LoadConnectionSettings from  EFT Server");

        }

        /// <summary>
        /// Refreshes only AllowChangePassword from the template; throws ApplicationException when
        /// the template is missing.
        /// </summary>
        public void LoadSecuritySettings()
        {
            Trace.TraceInformation("START-> LoadSecuritySettings from EFT Server");
            Trace.Indent();

            Connect();
            try
            {
                if (LoadInterface())
                {

                    object isinherited;
                    AllowChangePassword = Connection.IUserSettingTemplate.GetChangePwd(out isinherited);

                }
                else
                {
                    throw new System.ApplicationException("User not found");
                }
            }
            finally
            {
                Close();
            }

            Trace.Unindent();
            Trace.TraceInformation("END-> LoadSecuritySettings from  EFT Server");
        }

        /// <summary>
        /// Save general settings on EFT Server.
        /// </summary>
        public void SaveGeneralSettings() {
            Trace.TraceInformation("START-> Save GeneralSettings");
            Trace.Indent();
            Connect();
            try {

                // On an existing template, a null Description is skipped so the server's text
                // stays.
                if (LoadInterface()) {

                    if (Description != null) { 
                        Connection.IUserSettingTemplate.SetDescription(Description);
                    }
                }
                else {

                    // When the template is missing, it is created with Name and Description and
                    // then looked up again, so IUserSettingTemplate refers to the new template
                    // before the setters below.
                    Connection.ISite.CreateSettingsLevel(Name,Description);
                    LoadInterface();

                }

                // Every flag is written on each save, true as ADV_TRUE and false as ADV_FALSE, so
                // an object with default members turns them all off on the server.
                if (IsEnable) {
                    Connection.IUserSettingTemplate.SetEnableAccount(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetEnableAccount(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }


                if (IsHomeFolderRoot) {
                    Connection.IUserSettingTemplate.SetHomeDirIsRoot(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetHomeDirIsRoot(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }
                
                if (HasHomeFolder) {
                    Connection.IUserSettingTemplate.SetHomeDir(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetHomeDir(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }
                // SaveSecuritySettings writes the same flag.
                if (AllowChangePassword)
                {
                    Connection.IUserSettingTemplate.SetChangePwd(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else
                {
                    Connection.IUserSettingTemplate.SetChangePwd(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }
                // A null or empty HomeFolder leaves the server's home folder string as it is; for
                // example, the constructor's empty value sends nothing.
                if (!String.IsNullOrEmpty(HomeFolder)) { 
                    Connection.IUserSettingTemplate.SetHomeDirString(HomeFolder);
                }

            }
            finally {
                Close();
            }
            Trace.Unindent();
            Trace.TraceInformation("END-> Save GeneralSettings");
        }

        /// <summary>
        /// Save Connection settings on EFT Server.
        /// </summary>
        public void SaveConnectionSettings() {
            Trace.TraceInformation("START-> SaveConnectionSettings from EFT Server");
            Trace.Indent();

            Connect();
            try {
                // Uses the same look-up-or-create step as SaveGeneralSettings, so either save
                // works on a template that does not exist yet.
                if (LoadInterface()) {

                    if (Description != null) { 
                        Connection.IUserSettingTemplate.SetDescription(this.Description);
                    }
                }
                else {

                    Connection.ISite.CreateSettingsLevel(Name,Description);
                    LoadInterface();

                }

                // Each of the six flags goes to its own setter, with HTTP to SetClearHTTP, FTP to
                // SetClearFTP and WTC to SetAppletEnabled, matching the getters used when loading.
                if (ConnectionsSettings.HTTP) {
                    Connection.IUserSettingTemplate.SetClearHTTP(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetClearHTTP(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }

                if (ConnectionsSettings.HTTPS) {
                    Connection.IUserSettingTemplate.SetHTTPS(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetHTTPS(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }

                if (ConnectionsSettings.FTP) {
                    Connection.IUserSettingTemplate.SetClearFTP(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetClearFTP(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }

                if (ConnectionsSettings.SFTP) {
                    Connection.IUserSettingTemplate.SetSFTP(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetSFTP(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }

                if (ConnectionsSettings.FTPS) {
                    Connection.IUserSettingTemplate.SetFTPS(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetFTPS(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }

                if (ConnectionsSettings.WTC) {
                    Connection.IUserSettingTemplate.SetAppletEnabled(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else {
                    Connection.IUserSettingTemplate.SetAppletEnabled(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }

            }
            finally {
                Close();
            }


            Trace.Unindent();
            Trace.TraceInformation("END-> SaveConnectionSettings from EFT Server");
        }

        /// <summary>
        /// Writes only the password-change flag and creates the template first when it is missing;
        /// on an existing template it leaves Description untouched.
        /// </summary>
        public void SaveSecuritySettings()
        {
            Trace.TraceInformation("START-> SaveSecuritySettings from EFT Server");
            Trace.Indent();
            Connect();
            try
            {
                if (!LoadInterface())
                {

                    Connection.ISite.CreateSettingsLevel(Name, Description);
                    LoadInterface();

                }
                if (AllowChangePassword)
                {
                    Connection.IUserSettingTemplate.SetChangePwd(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_TRUE);
                }
                else
                {
                    Connection.IUserSettingTemplate.SetChangePwd(SFTPCOMINTERFACELib.SFTPAdvBool.ADV_FALSE);
                }
            }
            finally
            {
                Close();
            }


            Trace.Unindent();
            Trace.TraceInformation("END-> SaveSecuritySettings from EFT Server");
        }



        /// <summary>
        /// Gets the names of users linked to the template.
        /// </summary>
        /// <returns>A list containing the names of the users.</returns>
        public List<string> GetUserNames() {
            Trace.TraceInformation("START-> GetUserNames from EFT Server");
            Trace.Indent();
            // This empty list is replaced on success; a missing template throws instead of
            // returning it.
            List<string> retorno = new List<string>();
            Connect();
            try {
                if (LoadInterface()) {
                    // The server returns the users as an object array, and each element is turned
                    // into a string with Convert.ToString, which gives an empty string for a null
                    // element.
                    object[] usersobject = (object[])Connection.ISite.GetSettingsLevelUsers(Name);

                    retorno = new List<string>(System.Array.ConvertAll<object, string>(usersobject, delegate(object value) { return Convert.ToString(value); }));
                }
                else {
                    throw new ApplicationException("User not found");
                }
            }
            finally {
                Close();
            }
            Trace.Unindent();
            Trace.TraceInformation("END-> GetUserNames from EFT Server");

            return retorno;
        }
        #endregion




        #region IEFTObject Members

        /// <summary>
        /// True when the template is found and false when the server reports it missing; a missing
        /// site still throws.
        /// </summary>
        public bool Exist() {
            return LoadInterface();
        }

        /// <summary>
        /// Connection flags are read by both calls, and the later read is the one kept.
        /// </summary>
        public void Load() {
            Trace.TraceInformation("START-> Load User from EFT Server");
            Trace.Indent();
            LoadGeneralSettings();
            LoadConnectionSettings();
            Trace.Unindent();
            Trace.TraceInformation("END-> Load User from EFT Server");
        }

        /// <summary>
        /// General settings go first, so a missing template is created there before the connection
        /// flags are written.
        /// </summary>
        public void Save() {
            Trace.TraceInformation("START-> Save User Detail");
            Trace.Indent();
            SaveGeneralSettings();
            SaveConnectionSettings();
            Trace.Unindent();
            Trace.TraceInformation("END-> Save User Detail");
        }
        public void Delete() {
            Trace.TraceInformation("START-> Delete User Setting Template from EFT Server");
            Trace.Indent();
            Connect();
            try {
                if (LoadInterface()) {
                    // Removes the template by Name only after confirming it exists; otherwise the
                    // else branch throws ApplicationException.
                    Connection.ISite.RemoveSettingsLevel(Name);
                }
                else {
                    throw new ApplicationException("User not found");
                }
            }
            finally {
                Close();
            }
            Trace.Unindent();
            Trace.TraceInformation("END-> Delete User Setting Template from EFT Server");

        }
        #endregion
    }
}
