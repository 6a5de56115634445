/*
 * Tests run adUser lookups against an LdapServer fixture that the whole class shares and that is
 * filled once with four people and two groups. Before each test the constructor points the static
 * ActiveDirectoryExtensions settings at that server, undoing whatever the previous test changed;
 * xUnit runs the tests of one class one after another, so they do not race on these statics.
 * Lookups go through the search filter, in which %USER.LOGIN% stands for the login being searched.
 * The last test wires the directory into EFTAdhoc's mail sending and checks that the sender's From
 * address must be the sender's own directory address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CaldaVel.EFTAdhoc.ActiveDirectory;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using Xunit;
using AD = CaldaVel.EFTAdhoc.Common.Configuration.ActiveDirectoryExtensions;

public class ActiveDirectoryTests : IClassFixture<LdapServer>
{
    private readonly LdapServer m_ldap;
    /// <summary>
    /// The flag is static because xUnit creates a new class instance for each test, while the
    /// fixture and the entries added to it last for the whole class.
    /// </summary>
    private static bool ms_entriesAdded;

    public ActiveDirectoryTests(LdapServer ldap)
    {
        m_ldap = ldap;
        TestEnvironment.Use();
        if (!ms_entriesAdded)
        {
            ldap.Add(string.Join("\n",
                "dn: uid=alice," + LdapServer.Base, "objectClass: inetOrgPerson", "uid: alice", "cn: Alice Smith", "sn: Smith", "mail: alice@example.com", "",
                "dn: uid=a*b," + LdapServer.Base, "objectClass: inetOrgPerson", "uid: a*b", "cn: Star User", "sn: User", "mail: star@example.com", "",
                "dn: uid=bob," + LdapServer.Base, "objectClass: inetOrgPerson", "uid: bob", "cn: Bob Jones", "sn: Jones", "mail: bob@example.com", "",
                "dn: uid=carol," + LdapServer.Base, "objectClass: inetOrgPerson", "uid: carol", "cn: Carol White", "sn: White", "",
                "dn: CN=SATUsers," + LdapServer.Base, "objectClass: groupOfNames", "cn: SATUsers", "member: uid=alice," + LdapServer.Base, "",
                "dn: CN=Sales," + LdapServer.Base, "objectClass: groupOfNames", "cn: Sales", "member: uid=alice," + LdapServer.Base, "member: uid=bob," + LdapServer.Base, ""));
            ms_entriesAdded = true;
        }
        AD.ConnectionSettingEnabled = true;
        AD.ConnectionSetting.Path = ldap.Url;
        AD.ConnectionSetting.AuthenticationMethod = "None";
        AD.ConnectionSetting.DomainAdminUser = "";
        // The admin password is stored Base64-encoded, and an empty password encodes to an empty
        // string.
        AD.ConnectionSetting.DomainAdminPass = GlobalFunction.Encode64("");
        AD.QuerySetting.SearchFilter = "(&(objectClass=inetOrgPerson)(uid=%USER.LOGIN%))";
        AD.QuerySetting.Attributes = "mail,cn,memberOf";
        AD.QuerySetting.SenderEmailDisplayAttribute = "mail";
        AD.QuerySetting.Scope = "Subtree";
    }

    private static adUser LoadedUser()
    {
        var user = new adUser();
        Assert.True(user.LoadConfiguration());
        return user;
    }

    [Fact]
    public void LoadsTheDirectorySettings()
    {
        AD.ConnectionSetting.AuthenticationMethod = "Secure";
        AD.ConnectionSetting.DomainAdminUser = "CN=admin," + LdapServer.Base;
        AD.ConnectionSetting.DomainAdminPass = GlobalFunction.Encode64("secret");
        AD.QuerySetting.Scope = "OneLevel";
        // The user is loaded here, so the password change two lines on does not affect it; a fresh
        // LoadedUser then shows that the Base64 value is decoded as UTF-8, since "pässword" comes
        // back intact.
        adUser user = LoadedUser();
        Assert.Equal(m_ldap.Url, user.Path);
        Assert.Equal(System.DirectoryServices.AuthenticationTypes.Secure, user.AuthenticationType);
        Assert.Equal(System.DirectoryServices.SearchScope.OneLevel, user.Scope);
        Assert.Equal("secret", user.DomainAdminPass);
        AD.ConnectionSetting.DomainAdminPass = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("pässword"));
        Assert.Equal("pässword", LoadedUser().DomainAdminPass);
        Assert.Equal("mail,cn,memberOf", user.Attributes);
        Assert.Equal("mail", user.SenderEmailDisplayAttribute);
        Assert.Equal("alice@example.com", user.GetUserProperty("alice", "mail"));

        // With the path, filter, attributes and display attribute all emptied, LoadConfiguration
        // is expected to report failure.
        AD.ConnectionSetting.Path = AD.QuerySetting.SearchFilter = AD.QuerySetting.Attributes = AD.QuerySetting.SenderEmailDisplayAttribute = "";
        Assert.False(new adUser().LoadConfiguration());
    }

    [Fact]
    public void LooksAUserUpByLoginOrIdentity()
    {
        // A domain prefix such as "CORP\\" is dropped before the search, whether the login comes
        // as a string or as an identity's name.
        Assert.Equal("alice@example.com", LoadedUser().GetUserProperty("CORP\\alice", "mail"));
        Assert.Equal("Alice Smith", LoadedUser().GetUserProperty(new GenericIdentity("alice"), "cn"));
        Assert.Equal(new List<string> { "bob@example.com" }, LoadedUser().GetUserProperties(new GenericIdentity("CORP\\bob"), "mail"));
        // "a*b" finds only its own entry and "a*" finds none; if the star were a wildcard, "a*"
        // would match both alice and a*b.
        Assert.Equal("star@example.com", LoadedUser().GetUserProperty("a*b", "mail"));
        Assert.Equal("", LoadedUser().GetUserProperty("a*", "mail"));
        Assert.Equal("", LoadedUser().GetUserProperty("nobody", "mail"));
        Assert.Equal("", LoadedUser().GetUserProperty("", "mail"));
        Assert.Empty(LoadedUser().GetUserProperties("nobody", "mail"));
        adUser same = LoadedUser();
        // Counts the lines of /proc/net/tcp whose remote port is the LDAP port, written in that
        // file's four-digit hex form, with state 01, which Linux uses for established connections;
        // these are client connections still open to the server.
        Func<int> connections = () => System.IO.File.ReadAllLines("/proc/net/tcp").Count(l => l.Contains(":" + m_ldap.Port.ToString("X4") + " 01 "));
        int before = connections();
        Assert.Equal("alice@example.com", same.GetUserProperty("alice", "mail"));
        Assert.Equal("bob@example.com", same.GetUserProperty("bob", "mail"));
        // Two more searches on one adUser must not leave more open connections than there were
        // before.
        Assert.True(connections() <= before, "each search closes its directory connection");
    }

    [Fact]
    public void AnswersGroupMembershipFromMemberOf()
    {
        Assert.True(LoadedUser().IsUserMemberOfGroup("CORP\\alice", "SATUsers"));
        Assert.False(LoadedUser().IsUserMemberOfGroup("bob", "SATUsers"));
        Assert.False(LoadedUser().IsUserMemberOfGroup("nobody", "Sales"));
        // Group names must match in full: "Sale" is only part of "Sales", and "example" is no
        // group's name.
        Assert.False(LoadedUser().IsUserMemberOfGroup("bob", "Sale"));
        Assert.False(LoadedUser().IsUserMemberOfGroup("bob", "example"));
        // IsUserMemberOf needs no LoadConfiguration call and trims each group name, so " Sales "
        // matches bob's group; bob is not in SATUsers, so the next call is false.
        Assert.True(new adUser().IsUserMemberOf("bob", new[] { "SATUsers", " Sales " }));
        Assert.False(new adUser().IsUserMemberOf("bob", new[] { "SATUsers" }));
        // slapd gives memberOf as cn=...,dc=... (Active Directory's CN= prefix is what the helper strips).
        List<string> groups = LoadedUser().GetUserMemberOfGroup("alice");
        Assert.Equal(2, groups.Count);
        Assert.Contains(groups, g => g.StartsWith("cn=SATUsers,"));
        Assert.Contains(groups, g => g.StartsWith("cn=Sales,"));
    }

    [Fact]
    public void TreatsAnAbsentAttributeAsEmpty()
    {
        Assert.Equal("", LoadedUser().GetUserProperty("carol", "mail"));
        Assert.False(LoadedUser().IsUserMemberOfGroup("carol", "Sales"));
        Assert.Empty(LoadedUser().GetUserMemberOfGroup("carol"));
    }

    [Fact]
    public void TheSendRefusesAFromAddressThatIsNotTheSendersOwn()
    {
        var smtp = netDumbster.smtp.Configuration.Configure().WithAddress(System.Net.IPAddress.Loopback).WithRandomPort().Build();
        IPrincipal previous = Thread.CurrentPrincipal;
        try
        {
            // The engine is pointed at the local fake SMTP server on its random port, so
            // ReceivedEmailCount shows what was actually sent.
            TestEnvironment.ConfigureEngine(smtp.Configuration.Port);
            // A fresh registration data file in a unique folder makes the trial check start from a
            // new state, which is expected not to have expired.
            Registration.DataFile = System.IO.Path.Combine(TestEnvironment.Folder, TestEnvironment.Unique("trial"), "data.dll");
            Registration.Initiate();
            Assert.False(Registration.IsVersionExpired());
            AD.SetFromFieldWithEmail = AD.ValidateEmailAddressesFromAD = true;
            Configuration.Adhoc.LockFromField = true;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("CORP\\alice"), new string[0]);

            string user = EFTAdhoc.GenerateTemporaryAccount(), password = EFTAdhoc.GeneratePassword(user);
            EFTAdhoc.createTemporaryUser(user, password);
            EFTAdhoc.finalizeTemporaryUserInformation(user, "Bob", "", "", "", "bob@example.com", "", "", "", "", false);
            var files = new List<EFTFileInfo>();
            // A From address other than alice's own must throw before any message leaves, as the
            // count of zero then confirms.
            Assert.Throws<ApplicationException>(() => EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "mallory@example.com", "", "", "S", "B", false, false, files));
            Assert.Equal(0, smtp.ReceivedEmailCount);
            EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "S", "B", false, false, files);
            Assert.Equal(1, smtp.ReceivedEmailCount);
        }
        finally
        {
            // The principal and the two directory flags are restored so that later tests start
            // without them.
            Thread.CurrentPrincipal = previous;
            AD.SetFromFieldWithEmail = AD.ValidateEmailAddressesFromAD = false;
            smtp.Stop();
        }
    }
}
