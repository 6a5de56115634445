/*
 * Tests drive the CaldaVel.EFTServices wrappers (Server, Site, User, UserTemplate, the helpers and
 * the connection pool) against the server that TestEnvironment.Use sets up, whose site "MySite"
 * has ID 1, listens on port 21 and is started. Tests build their names through
 * TestEnvironment.Unique, so the users, levels, folders and sites of one test do not clash with
 * another's in that shared server. Results are read back through the wrappers and, where a wrapper
 * offers no getter, through TestEnvironment helpers such as Permissions. PoolUser exposes the
 * protected connection members of Base, so the pool tests can take and release connections
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTServices;
using Xunit;

public class EFTServicesTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a fresh Site object; it
    /// is loaded only where a test calls Load.
    /// </summary>
    private readonly Site m_site = new Site("MySite");

    public EFTServicesTests() { TestEnvironment.Use(); }

    /// <summary>
    /// Unique user names keep tests from colliding in the shared server; "Pass-1234" is the
    /// password that the ValidatePassword checks expect.
    /// </summary>
    private string NewUser(string settingsLevel = "Default Settings")
    {
        string name = TestEnvironment.Unique("u");
        m_site.CreateUser(name, "Pass-1234", 0, "test user", "Full Name", false, false, settingsLevel);
        return name;
    }

    [Fact]
    public void ServerListsSitesSwitchesArmAndAudits()
    {
        var server = new Server();
        Assert.Contains("MySite", server.GetAllSites().Select(s => s.Name));
        // SiteExist compares names without regard to case.
        Assert.True(server.SiteExist("mysite"));
        Assert.False(server.SiteExist("NoSuchSite"));

        server.IsARMEnabled = false;
        Assert.False(server.IsARMEnabled);
        server.IsARMEnabled = true;
        Assert.True(server.IsARMEnabled);

        string id = Guid.NewGuid().ToString();
        // This wrapper takes the transaction ID first, whereas ICIAudit takes it last.
        server.AuditSATTransaction(id, "from@example.com", "Subject", "Body", "tmp1", "pw", "MySite", 7, "", "");
        server.AuditSATFile(id, "report.pdf", 1234);
        server.AuditSATEmail(id, "to@example.com", 1);
        // Each audit call is expected to add one row to the ARM log; filtering on the fresh GUID
        // picks out this test's three rows, in call order.
        string[] rows = File.ReadAllLines(TestEnvironment.ArmLog).Where(r => r.Contains(id)).ToArray();
        Assert.Equal(3, rows.Length);
        // The file row holds tab-separated fields in the order kind, transaction ID, file name and
        // size: "SATFile", id, "report.pdf", "1234".
        Assert.Equal(new[] { "SATFile", id, "report.pdf", "1234" }, rows[1].Split('\t'));
    }

    [Fact]
    public void SiteLoadsSavesAndDeletes()
    {
        Assert.True(m_site.Exist());
        m_site.Load();
        Assert.Equal(TestEnvironment.SiteRoot, m_site.RootFolder);
        Assert.Equal(AuthenticationManagerIdentifierTypes.CaldaVelEFTServer, m_site.AuthenticationManagerIdentifier);
        Assert.Equal(new[] { 21 }, m_site.Ports);
        Assert.Equal(SiteStatus.Started, m_site.State);
        Assert.Equal(1, m_site.ID);

        string name = TestEnvironment.Unique("site");
        var created = new Site(name) { RootFolder = Path.Combine(TestEnvironment.Folder, name), Ports = new[] { 2121 }, isAutoStart = true, State = SiteStatus.Started };
        // Save on a name that does not exist yet creates the site and gives it an ID, which the
        // reload by number below relies on.
        created.Save();
        var loaded = new Site(name);
        loaded.Load();
        Assert.Equal(new[] { 2121 }, loaded.Ports);
        loaded.Ports = new[] { 2222 };
        loaded.State = SiteStatus.Offline;
        loaded.Save();
        // Loading by ID must return the name and the values that the other instance saved.
        var reloaded = new Site(created.ID);
        reloaded.Load();
        Assert.Equal(name, reloaded.Name);
        Assert.Equal(new[] { 2222 }, reloaded.Ports);
        Assert.Equal(SiteStatus.Offline, reloaded.State);

        // A connection on one site finds a user and a settings level of the site that it is given.
        string level = TestEnvironment.Unique("level");
        created.CreateUserSetting(level, "");
        created.CreateUser("other", "Pw-1", 0, "", "Other User", false, false, level);
        var pool = new PoolUser();
        Connection connection = pool.Open();
        connection.ISite = connection.GetISite("MySite");
        Assert.Equal("Other User", connection.GetIUserSettings(name, "other").FullName);
        Assert.NotNull(connection.GetISettingsTemplate(name, level));
        // The connection goes back to the pool before the site it looked into is deleted.
        pool.Release();
        created.Delete();
        Assert.False(new Site(name).Exist());
    }

    [Fact]
    public void SiteSaveWithoutRootFolderKeepsTheSitesRoot()
    {
        string name = TestEnvironment.Unique("site");
        string root = Path.Combine(TestEnvironment.Folder, name);
        new Site(name) { RootFolder = root, Ports = new[] { 3991 } }.Save();
        // The second Save leaves RootFolder unset and changes only the ports; the test expects the
        // root given the first time to remain.
        new Site(name) { Ports = new[] { 3992 } }.Save();
        var loaded = new Site(name);
        loaded.Load();
        Assert.Equal(root, loaded.RootFolder);
        Assert.Equal(new[] { 3992 }, loaded.Ports);
        loaded.Delete();
    }

    [Fact]
    public void SiteManagesUsersAndPasswords()
    {
        // The count is read first because other tests add users to the same site; the two
        // creations must raise it by exactly two.
        long before = m_site.CountUsers();
        string plain = TestEnvironment.Unique("p");
        m_site.CreateUser(plain, "Secret-1", 0, "plain");
        string user = NewUser();
        Assert.Equal(before + 2, m_site.CountUsers());
        Assert.Contains(user, m_site.GetAllUserNames());
        Assert.True(m_site.UserNameExist(plain));
        Assert.False(m_site.UserNameExist("nobody"));

        Assert.True(m_site.ValidatePassword(user, "Pass-1234"));
        m_site.ChangeUserPassword(user, "Changed-9");
        Assert.False(m_site.ValidatePassword(user, "Pass-1234"));
        Assert.True(m_site.ValidatePassword(user, "Changed-9"));
        // A Site built from the number 1 reaches MySite, and an unknown site name gives false
        // rather than an error.
        Assert.True(new Site(1).ValidatePassword(user, "Changed-9"));
        Assert.False(new Site("NoSuchSite").ValidatePassword(user, "Changed-9"));

        // The generated password must hold at least one upper-case letter, one lower-case letter,
        // one digit and one other character, and two calls must give different passwords.
        string complex = m_site.CreateComplexPassword(user, "Default Settings");
        Assert.Matches("[A-Z]", complex);
        Assert.Matches("[a-z]", complex);
        Assert.Matches("[0-9]", complex);
        Assert.Matches("[^A-Za-z0-9]", complex);
        Assert.NotEqual(complex, m_site.CreateComplexPassword(user, "Default Settings"));

        // A new user's home folder reads as "/Usr/" until SetHomeFolder gives it one.
        Assert.Equal("/Usr/", m_site.GetHomeFolder(user));
        m_site.SetHomeFolder(user, "/Usr/" + user);
        Assert.Equal("/Usr/" + user, m_site.GetHomeFolder(user));
    }

    [Fact]
    public void SiteManagesSettingsLevels()
    {
        string level = TestEnvironment.Unique("level");
        string renamed = level + "b";
        m_site.CreateUserSetting(level, "a level");
        Assert.Contains(level, m_site.GetAllUserSettingsTemplateNames());
        m_site.RenameUserSetting(level, renamed);
        Assert.DoesNotContain(level, m_site.GetAllUserSettingsTemplateNames());

        string user = NewUser();
        // Both spellings, MoveUsertoUserSettingLevel and MoveUserToSettingsLevel, move a user;
        // after each move, the level's GetUserNames shows whether the user is in it.
        m_site.MoveUsertoUserSettingLevel(user, renamed);
        Assert.Equal(new List<string> { user }, new UserTemplate("MySite", renamed).GetUserNames());
        m_site.MoveUserToSettingsLevel(user, "Default Settings");
        Assert.Empty(new UserTemplate("MySite", renamed).GetUserNames());

        m_site.DeleteUserSetting(renamed);
        Assert.DoesNotContain(renamed, m_site.GetAllUserSettingsTemplateNames());
        // Moving a user to a level that has been deleted is expected to fail.
        Assert.ThrowsAny<Exception>(() => m_site.MoveUserToSettingsLevel(user, renamed));
    }

    [Fact]
    public void SiteManagesFoldersAndPermissions()
    {
        string folder = "/" + TestEnvironment.Unique("f");
        Assert.False(m_site.doesFolderExist(folder));
        // Creating "inner" also creates its parent, so the folder itself exists afterwards.
        m_site.CreatePhysicalFolder(folder + "/inner");
        Assert.True(m_site.doesFolderExist(folder));
        // A folder path maps under the site root with its leading slash dropped: "/f…/inner"
        // becomes SiteRoot/f…/inner.
        Assert.Equal(Path.Combine(TestEnvironment.SiteRoot, folder.Substring(1), "inner"), m_site.GetPhysicalPath(folder + "/inner"));
        Assert.True(Directory.Exists(m_site.GetPhysicalPath(folder + "/inner")));

        string target = Path.Combine(TestEnvironment.Folder, TestEnvironment.Unique("v"));
        m_site.CreateVirtualFolder(folder + "/shared", target);
        // Paths below a virtual folder map under its target; after RemoveFolder the same path no
        // longer does.
        Assert.Equal(Path.Combine(target, "x"), m_site.GetPhysicalPath(folder + "/shared/x"));
        m_site.RemoveFolder(folder + "/shared");
        Assert.NotEqual(Path.Combine(target, "x"), m_site.GetPhysicalPath(folder + "/shared/x"));

        string user = NewUser();
        string group = TestEnvironment.Unique("g");
        m_site.CreateGroup(group);
        m_site.AddUserToPermissionGroup(user, group);
        m_site.RemoveUserFromPermissionGroup(user, group);
        // Removing a user from a group that the user has already left is expected to throw.
        Assert.ThrowsAny<Exception>(() => m_site.RemoveUserFromPermissionGroup(user, group));

        // Passing false keeps the other entries on the folder, so the group's and the user's
        // permissions both stay.
        m_site.SetPermissions(new PermissionSet { Folder = folder, Client = group, DirList = true }, false);
        m_site.SetPermissions(new PermissionSet { Folder = folder, Client = user, FileUpload = true, FileDownload = true }, false);
        var permissions = TestEnvironment.Permissions(folder);
        Assert.Equal(2, permissions.Count);
        Assert.True(permissions.Single(p => p.Client == group).IsGroup);
        Assert.True(permissions.Single(p => p.Client == user).FileDownload);
        // Passing true removes every other entry on the folder, leaving only this user's.
        m_site.SetPermissions(new PermissionSet { Folder = folder, Client = user, FileAppend = true }, true);
        Assert.Equal(user, TestEnvironment.Permissions(folder).Single().Client);

        m_site.RemoveFolder(folder);
        Assert.False(m_site.doesFolderExist(folder));
        // Removing a folder that is already gone is expected to throw.
        Assert.ThrowsAny<Exception>(() => m_site.RemoveFolder(folder));
    }

    [Fact]
    public void MaskRulesCombineTwoMasksByOperator()
    {
        // Each mask is a string of '0' and '1' characters; the expectations below read FileUpload
        // from the first character, which is on in both masks, and FileDownload from the second,
        // which is "0" in upload and "1" in download; FileAppend is off in both.
        string upload = "10000000000", download = "11000000000";
        Assert.True(Site.isOn(ref upload, PermissionsTypes.FileUpload));
        Assert.False(Site.isOn(ref upload, PermissionsTypes.FileDownload));
        var expected = new Dictionary<PermissionOperatorTypes, bool[]>
        {
            // FileUpload (on, on), FileDownload (off, on), FileAppend (off, off)
            { PermissionOperatorTypes.OR, new[] { true, true, false } },
            { PermissionOperatorTypes.AND, new[] { true, false, false } },
            { PermissionOperatorTypes.NOR, new[] { false, false, true } },
            { PermissionOperatorTypes.NAND, new[] { false, true, true } },
            { PermissionOperatorTypes.XOR, new[] { false, true, false } },
        };
        foreach (var rule in expected)
        {
            // For each operator the bits of the two masks are combined: XOR on FileDownload is off
            // XOR on, so true; NOR on FileAppend is neither one on, so true; NAND on FileUpload is
            // not (on AND on), so false.
            Assert.Equal(rule.Value[0], Site.isOn(ref upload, ref download, rule.Key, PermissionsTypes.FileUpload));
            Assert.Equal(rule.Value[1], Site.isOn(ref upload, ref download, rule.Key, PermissionsTypes.FileDownload));
            Assert.Equal(rule.Value[2], Site.isOn(ref upload, ref download, rule.Key, PermissionsTypes.FileAppend));
        }
    }

    [Fact]
    public void UserLoadsSavesInheritedAndExplicitSettings()
    {
        Configuration.Adhoc.SettingsLevel = "Default Settings";
        string name = TestEnvironment.Unique("u");
        var user = new User("MySite", name)
        {
            Password = "First-1", Description = "created", FullName = "Jane Doe", Email = "jane@example.com",
            HomeFolder = "/Usr/" + name, AutoAssignFolder = true, ExpirationDate = "12/31/2030", CustomField1 = "c1"
        };
        user.Expire = new EFTAdvBool(true, false);
        user.Enable = new EFTAdvBool(true, false);
        user.HasHomeFolder = new EFTAdvBool(true, false);
        user.IsHomeFolderRoot = new EFTAdvBool(false, true);
        // An EFTAdvBool carries a value and a second flag; the test expects HTTP, saved with the
        // second flag set, to read back as (true, true), FTP, saved as (true, false), to read back
        // unchanged, and SFTP, never set, to read as (false, false).
        user.ConnectionsSettings.HTTP = new EFTAdvBool(false, true);
        user.ConnectionsSettings.FTP = new EFTAdvBool(true, false);
        Assert.False(user.Exist());
        // Save is expected to create the user and its home folder on disk, which the next check
        // finds through GetPhysicalPath.
        user.Save();
        Assert.True(user.Exist());
        Assert.True(Directory.Exists(m_site.GetPhysicalPath("/Usr/" + name)));

        User loaded = UserHelper.GetDetail("MySite", name);
        Assert.Equal("Jane Doe", loaded.FullName);
        Assert.Equal("jane@example.com", loaded.Email);
        Assert.Equal("c1", loaded.CustomField1);
        Assert.Equal("12/31/2030", loaded.ExpirationDate);
        Assert.True(loaded.CanExpire);
        Assert.True(loaded.IsActive);
        Assert.Equal("/Usr/" + name, loaded.HomeFolder);
        Assert.Equal(new EFTAdvBool(true, true), loaded.ConnectionsSettings.HTTP);
        Assert.Equal(new EFTAdvBool(true, false), loaded.ConnectionsSettings.FTP);
        Assert.Equal(new EFTAdvBool(false, false), loaded.ConnectionsSettings.SFTP);

        user.Password = "Second-2";
        // SaveGeneralSettings also stores the new password, as ValidatePassword then shows.
        user.SaveGeneralSettings();
        Assert.True(m_site.ValidatePassword(name, "Second-2"));
        user.SetForcePasswordChange(false);
        // SetForcePasswordChange writes the flag in both directions; each time it is read back
        // from the site's own settings for the user.
        Assert.False(TestEnvironment.StandInSite().GetUserSettings(name).MustChangePassword);
        user.SetForcePasswordChange(true);
        Assert.True(TestEnvironment.StandInSite().GetUserSettings(name).MustChangePassword);
        // The PermissionSet names only the folder, so SavePermissions is expected to fill in the
        // user as the entry's client.
        user.SavePermissions(new PermissionSet { Folder = "/Usr/" + name, FileUpload = true });
        Assert.True(TestEnvironment.Permissions("/Usr/" + name).Single(p => p.Client == name).FileUpload);

        // A day-first culture saves the month-first date that it was given.
        System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
        try
        {
            // Under en-GB, new DateTime(2030, 1, 2).ToString() gives "02/01/2030 00:00:00"; it is
            // expected to be stored and read back as "01/02/2030", so 2 January stays 2 January.
            user.ExpirationDate = new DateTime(2030, 1, 2).ToString();
            user.SaveGeneralSettings();
            Assert.Equal("01/02/2030", UserHelper.GetDetail("MySite", name).ExpirationDate);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }

        user.Delete();
        Assert.False(user.Exist());
        // An error other than "not found" is not taken for an absent user.
        Assert.Throws<ApplicationException>(() => new User("MySite", "").Exist());
        // After Delete, Load and a second Delete are expected to throw rather than pass silently.
        Assert.Throws<ApplicationException>(() => user.Load());
        Assert.Throws<ApplicationException>(() => user.Delete());
    }

    [Fact]
    public void UserHelpersUpdateAndList()
    {
        string level = TestEnvironment.Unique("level");
        m_site.CreateUserSetting(level, "");
        string name = NewUser(level);
        // The (bool?) cast picks the overload that has the active flag and the three custom
        // fields, not the obsolete one used further down.
        UserHelper.UpdateDetail("MySite", (bool?)false, name, "updated", true, "/Usr/" + name, false, false, "", "", "Updated Name", "up@example.com",
            true, false, false, true, false, true, true, "a", "b", "c");
        User user = UserHelper.GetDetail("MySite", name);
        Assert.False(user.IsActive);
        Assert.Equal("Updated Name", user.FullName);
        Assert.Equal(new EFTAdvBool(true, false), user.ConnectionsSettings.WTC);
        Assert.Equal(new EFTAdvBool(false, false), user.ConnectionsSettings.HTTPS);

        // UpdateActiveUserDetail takes no active flag and is expected to make the user active
        // again.
        UserHelper.UpdateActiveUserDetail("MySite", name, "active", true, "/Usr/" + name, false, false, "", "", "Active Name", "a@example.com",
            true, true, true, true, true, true, true);
        Assert.True(UserHelper.GetDetail("MySite", name).IsActive);
#pragma warning disable 618
        UserHelper.UpdateDetail("MySite", name, "old form", true, "/Usr/" + name, false, false, "", "", "Old Form", "o@example.com",
            false, false, false, false, false, false, true);
#pragma warning restore 618
        Assert.Equal("Old Form", UserHelper.GetDetail("MySite", name).FullName);

        Assert.Contains(name, UserHelper.GetAllUsers("MySite", true, false).Select(u => u.UserName));
        // The level was created empty for this test, so it holds only this user, carrying the name
        // from the last update.
        List<User> ofLevel = UserSettingsHelper.GetUsers("MySite", level);
        Assert.Equal("Old Form", ofLevel.Single().FullName);
    }

    [Fact]
    public void UpdateDetailStoresCustomFieldsAndEachSettingsOwnFlag()
    {
        string name = NewUser();
        UserHelper.UpdateDetail("MySite", (bool?)true, name, "", true, "/Usr/" + name, false, false, "", "", "Badge", "b@example.com",
            false, false, false, false, false, false, true, "badge 311", "", "");
#pragma warning disable 618
        // The older overload has no custom-field parameters, so CustomField1 keeps "badge 311";
        // this call passes false where the first call passed true, and HasHomeFolder reads back as
        // (false, false).
        UserHelper.UpdateDetail("MySite", name, "", false, "/Usr/" + name, false, false, "", "", "Badge", "b@example.com",
            false, false, false, false, false, false, true);
#pragma warning restore 618
        User user = UserHelper.GetDetail("MySite", name);
        Assert.Equal("badge 311", user.CustomField1);
        Assert.Equal(new EFTAdvBool(false, false), user.HasHomeFolder);
    }

    [Fact]
    public void UserTemplateSavesLoadsAndDeletes()
    {
        string name = TestEnvironment.Unique("level");
        // A HomeFolder with slashes at both ends, "/name/", passes the validation checked below.
        var template = new UserTemplate("MySite", name) { Description = "SAT", HasHomeFolder = true, IsEnable = true, HomeFolder = "/" + name + "/", AllowChangePassword = true };
        template.ConnectionsSettings.FTP = template.ConnectionsSettings.WTC = true;
        Assert.False(template.Exist());
        template.Save();
        // Save and SaveSecuritySettings, and later Load and LoadSecuritySettings, all run before
        // the checks, which read values of both kinds.
        template.SaveSecuritySettings();
        var loaded = new UserTemplate("MySite", name);
        loaded.Load();
        loaded.LoadSecuritySettings();
        Assert.Equal("SAT", loaded.Description);
        Assert.Equal("/" + name + "/", loaded.HomeFolder);
        Assert.True(loaded.IsEnable && loaded.HasHomeFolder && loaded.AllowChangePassword);
        Assert.True(loaded.ConnectionsSettings.FTP && loaded.ConnectionsSettings.WTC);
        Assert.False(loaded.ConnectionsSettings.HTTP || loaded.ConnectionsSettings.SFTP);
        // Status is worked out from the current HomeFolder each time it is read, with no save
        // needed: a name with no slashes gives HomeFolderInvalidFormat and an empty one gives
        // HomeFolderEmpty.
        Assert.Equal(ClientSettings.TypesValidationUserSetting.Valid, loaded.Status);
        loaded.HomeFolder = name;
        Assert.Equal(ClientSettings.TypesValidationUserSetting.HomeFolderInvalidFormat, loaded.Status);
        loaded.HomeFolder = "";
        Assert.Equal(ClientSettings.TypesValidationUserSetting.HomeFolderEmpty, loaded.Status);

        template.Delete();
        Assert.False(template.Exist());
        // Asking a deleted level for its users throws ApplicationException, and checking a level
        // on an unknown site throws as well.
        Assert.Throws<ApplicationException>(() => template.GetUserNames());
        Assert.ThrowsAny<Exception>(() => new UserTemplate("NoSuchSite", name).Exist());
    }

    [Fact]
    public void UserTemplateLoadAndSaveKeepsEachGeneralSetting()
    {
        string name = TestEnvironment.Unique("level");
        // The level is saved with AllowChangePassword true, then reloaded, changed only in
        // IsHomeFolderRoot and saved again; AllowChangePassword must survive the second save.
        new UserTemplate("MySite", name) { HomeFolder = "/" + name + "/", IsHomeFolderRoot = true, AllowChangePassword = true }.Save();
        var level = new UserTemplate("MySite", name);
        level.Load();
        level.IsHomeFolderRoot = false;
        level.Save();
        level = new UserTemplate("MySite", name);
        level.Load();
        level.LoadSecuritySettings();
        Assert.False(level.IsHomeFolderRoot);
        Assert.True(level.AllowChangePassword);
    }

    /// <summary>
    /// Connect, Close and Connection are protected members of Base; this class makes them public so
    /// that tests can take a connection from the pool and give it back.
    /// </summary>
    private class PoolUser : Base
    {
        public Connection Open() { Connect(); return Connection; }
        public Connection Open(string user, string password) { Connect(user, password); return Connection; }
        public Connection Open(string host, int port, string user, string password) { Connect(host, port, user, password); return Connection; }
        public void Release() { Close(); }
    }

    [Fact]
    public void ConnectionPoolReusesFreeConnectionsAndDropsIdleOnes()
    {
        var pool = new PoolUser();
        Connection first = pool.Open();
        pool.Release();
        // Reads the private static HealthThread by reflection to check that it is a background
        // thread, which does not keep the test process alive.
        Assert.True(((Thread)typeof(ConnectionManager).GetField("HealthThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).IsBackground);
        // Release returned the connection to the pool, so the next Open hands back the same
        // instance.
        Assert.Same(first, pool.Open());
        pool.Release();

        Thread.Sleep(21000); // past the idle timeout and a health check (10 s each)
        Connection next = pool.Open();
        pool.Release();
        Assert.NotSame(first, next);
        // The idle connection has been dropped from the pool and disconnected, so Open had to make
        // a new one.
        Assert.DoesNotContain(first, ConnectionManager.ConnectionPool);
        Assert.Equal(ServerStateTypes.Disconnected, first.State);
    }

    [Fact]
    public void ConnectRefusesAnUnknownServerOrLogin()
    {
        // With useConfigurationFile false, the pool uses the host, port and login set on this
        // object.
        var other = new PoolUser { useConfigurationFile = false, Host = "127.0.0.1", Port = 1100, AdminImpersonate = true, AdminUsername = "intruder", AdminPassword = "admin" };
        Assert.ThrowsAny<Exception>(() => other.Open());
        other.AdminUsername = "admin";
        // Even with the right user name, a connection on another port is expected to be refused.
        other.Port = 1101;
        Assert.ThrowsAny<Exception>(() => other.Open());
        // A free pooled connection of the same login is not handed to a wrong password.
        var pooled = new PoolUser();
        pooled.Open();
        pooled.Release();
        other.Port = 1100;
        other.AdminPassword = "wrong";
        Assert.ThrowsAny<Exception>(() => other.Open());
        // Credentials given to Connect are the ones used, not the configured ones.
        Assert.ThrowsAny<Exception>(() => new PoolUser().Open("127.0.0.1", 1100, "intruder", "admin"));
        Assert.ThrowsAny<Exception>(() => new PoolUser().Open("intruder", "admin"));
        Connection given = new PoolUser().Open("admin", "admin");
        // This connection is closed directly rather than handed back through Release.
        given.Close();
    }
}
