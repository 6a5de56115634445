using System;
using System.IO;
using CaldaVel.EFTAdhoc.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One EFT Server stand-in per test run: the shipped definition copied into a folder of its own, so that
/// its site folders and ARM log are the run's, and the engine's settings pointing at it on 127.0.0.1.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "sat-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ArmLog = Path.Combine(Folder, "eftserver.arm.log");
    public static string SiteRoot { get { return Path.Combine(Folder, "run", "sites", "MySite"); } }

    static TestEnvironment()
    {
        Directory.CreateDirectory(Folder);
        string source = Path.Combine(RepositoryRoot, "stubs", "SFTPCOMINTERFACELib", "eftserver.xml");
        File.Copy(source, Path.Combine(Folder, "eftserver.xml"));
        Environment.SetEnvironmentVariable("EFT_SERVER_DEFINITION", Path.Combine(Folder, "eftserver.xml"));
        Configuration.EFTServerRemoteAdministration.Server = "127.0.0.1";
        Configuration.EFTServerRemoteAdministration.Port = 1100;
        Configuration.EFTServerRemoteAdministration.AdminUsername = "admin";
        Configuration.EFTServerRemoteAdministration.AdminPassword = GlobalFunction.Encode64("admin");
        Configuration.EFTServerRemoteAdministration.UseImpersonation = true;
        Configuration.Adhoc.SiteName = "MySite";
    }

    public static string RepositoryRoot
    {
        get
        {
            string folder;
            for (folder = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location); !File.Exists(Path.Combine(folder, "Program.sln")); folder = Path.GetDirectoryName(folder)) { }
            return folder;
        }
    }

    /// <summary>Runs the static set-up once; call it first in each test class.</summary>
    public static void Use() { }

    public static string Unique(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }
}
