/*
 * Sets up shared state once per test run: a unique temp folder receives a copy of the repository's
 * server definition, an environment variable points at that copy, and the static Configuration
 * gets local connection settings on port 1100. The static constructor does this work on first
 * access to any member of the class, so Use, which only assigns a setting, is a cheap way to
 * trigger it before a test touches Configuration. ConfigureEngine adds engine settings on top and
 * fails the test if validation rejects them. StandInSite and Permissions read the site back
 * through the COM-style client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldaVel.EFTAdhoc.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One EFT Server stand-in per test run: the shipped definition copied into a folder of its own, so that
/// its site folders and ARM log are the run's, and the engine's settings pointing at it on 127.0.0.1.
/// </summary>
public static class TestEnvironment
{
    /// <summary>
    /// The GUID keeps each run's folder apart from earlier runs and other processes; being static,
    /// every test in the run shares it.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "sat-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ArmLog = Path.Combine(Folder, "eftserver.arm.log");
    /// <summary>
    /// Computed on each read; tests look for folders the application creates under this path, such
    /// as WebSAT.
    /// </summary>
    public static string SiteRoot { get { return Path.Combine(Folder, "run", "sites", "MySite"); } }

    /// <summary>
    /// Static field initializers run before this body, so Folder and ArmLog already hold their
    /// paths here.
    /// </summary>
    static TestEnvironment()
    {
        Directory.CreateDirectory(Folder);
        // The definition is copied rather than used in place, so anything written during the run
        // stays in the temp folder; File.Copy cannot collide because Folder is new.
        string source = Path.Combine(RepositoryRoot, "stubs", "SFTPCOMINTERFACELib", "eftserver.xml");
        File.Copy(source, Path.Combine(Folder, "eftserver.xml"));
        // Child processes started later, such as WebHost's bash process, inherit this variable
        // from the current process environment.
        Environment.SetEnvironmentVariable("EFT_SERVER_DEFINITION", Path.Combine(Folder, "eftserver.xml"));
        Configuration.EFTServerRemoteAdministration.Server = "127.0.0.1";
        Configuration.EFTServerRemoteAdministration.Port = 1100;
        Configuration.EFTServerRemoteAdministration.AdminUsername = "admin";
        // Configuration holds the password in encoded form, while StandInSite connects with the
        // plain one.
        Configuration.EFTServerRemoteAdministration.AdminPassword = GlobalFunction.Encode64("admin");
        Configuration.EFTServerRemoteAdministration.UseImpersonation = true;
        Configuration.Adhoc.SiteName = "MySite";
    }

    public static string RepositoryRoot
    {
        get
        {
            string folder;
            // Walks up parent folders from the test assembly until one contains Program.sln; if
            // none does, GetDirectoryName eventually yields null and Path.Combine throws.
            for (folder = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location); !File.Exists(Path.Combine(folder, "Program.sln")); folder = Path.GetDirectoryName(folder)) { }
            return folder;
        }
    }

    /// <summary>The SAT engine's settings for the stand-in's site and an SMTP server on 127.0.0.1.</summary>
    public static void ConfigureEngine(int smtpPort)
    {
        Use();
        // Set again so the engine settings do not depend on what earlier tests left in the shared
        // static Configuration.
        Configuration.Adhoc.SiteName = "MySite";
        Configuration.Adhoc.SettingsLevel = "SAT";
        Configuration.Adhoc.FileServerHostURL = "http://127.0.0.1/eft/";
        Configuration.Adhoc.SystemEmail = "sat@example.com";
        Configuration.Adhoc.AdminsitratorEmail = "admin@example.com";
        Configuration.Adhoc.Expirydays = 7;
        Configuration.Adhoc.TempUserNameLength = 12;
        Configuration.Adhoc.EmailBehavior = EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient;
        Configuration.Adhoc.PasswordEmailOffset = 0;
        Configuration.Adhoc.DefaultPermissionMask = "01000100100";
        Configuration.Adhoc.UploadPermissionMask = "10100100100";
        Configuration.Adhoc.PermissionOperator = CaldaVel.EFTServices.PermissionOperatorTypes.OR;
        Configuration.Adhoc.EnableEmailFiltering = false;
        Configuration.Adhoc.UseLogFiles = true;
        Configuration.Adhoc.LogLevel = LogLevelTypes.Verbose;
        Configuration.Adhoc.LogPath = Path.Combine(Folder, "log");
        Configuration.MailContent.EmailTemplateFormat = EmailTemplateTypes.HTML;
        Configuration.MailContent.RemoveImageLogoAttachment = true;
        Configuration.MailContent.ImageLogoFileName = "logo.gif";
        Configuration.MailContent.URLPattern = "http://127.0.0.1/sat/";
        Configuration.SMTP.Server = "127.0.0.1";
        Configuration.SMTP.Port = smtpPort;
        Configuration.SMTP.AuthenticateMethod = SMTPAuthenticateTypes.Anonymous;
        // The chained assignment clears both credentials, to match anonymous authentication.
        Configuration.SMTP.SendUserName = Configuration.SMTP.SendPassword = null;
        Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail = false;
        Configuration.ActiveDirectoryExtensions.ValidateEmailAddressesFromAD = false;
        List<string> errors;
        // The validation errors are joined into the assertion message, so a failing set-up reports
        // why.
        Assert.True(Configuration.ValidateConfiguration(out errors), string.Join("; ", errors));
    }

    /// <summary>The stand-in's site, read directly.</summary>
    public static SFTPCOMINTERFACELib.CISite StandInSite()
    {
        var server = new SFTPCOMINTERFACELib.CIServerClass();
        server.Connect("127.0.0.1", 1100, "admin", "admin");
        // Returns the first site of the connected server.
        return server.Sites().Item(0);
    }

    /// <summary>The permissions the stand-in holds for a folder of the site.</summary>
    public static List<SFTPCOMINTERFACELib.Permission> Permissions(string folder)
    {
        // Matches the folder string exactly; gives an empty list when no permission has that
        // folder.
        return StandInSite().Permissions.Where(p => p.Folder == folder).ToList();
    }

    /// <summary>Runs the static set-up once; call it first in each test class.</summary>
    public static void Use() { Configuration.EFTServerRemoteAdministration.AdminUsername = "admin"; }

    /// <summary>
    /// Appends the first eight hex digits of a GUID, e.g. Unique("web") gives "web" followed by
    /// eight hex characters.
    /// </summary>
    public static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }
}
