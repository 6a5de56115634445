/*
 * Runs a private slapd on loopback for tests. The constructor finds a free port, writes slapd.conf
 * into a unique folder, starts slapd, polls until the port accepts connections, then adds the base
 * entry. Add binds as the config's root DN through ldapadd. Dispose kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A directory for the Active Directory helpers: Debian's slapd on 127.0.0.1 with its own small config
/// (mdb, core/cosine/inetorgperson, the memberof overlay) and entries the tests add with ldapadd.
/// </summary>
public class LdapServer : IDisposable
{
    public const string Base = "DC=example,DC=com";
    public readonly int Port;
    private readonly string m_folder = Path.Combine(TestEnvironment.Folder, TestEnvironment.Unique("ldap"));
    private readonly Process m_slapd;

    public LdapServer()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped so
        // slapd can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Directory.CreateDirectory(Path.Combine(m_folder, "data"));
        // The rootdn and rootpw written here must match the bind arguments that Add passes to
        // ldapadd.
        File.WriteAllText(Path.Combine(m_folder, "slapd.conf"), string.Join("\n",
            "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema",
            "modulepath /usr/lib/ldap", "moduleload back_mdb", "moduleload memberof", "pidfile " + Path.Combine(m_folder, "slapd.pid"),
            "database mdb", "suffix \"" + Base + "\"", "rootdn \"CN=admin," + Base + "\"", "rootpw secret",
            "directory " + Path.Combine(m_folder, "data"), "overlay memberof", ""));
        // -d keeps slapd in the foreground, so m_slapd is the server process itself and Dispose
        // can kill it.
        m_slapd = Start("slapd", "-f " + Path.Combine(m_folder, "slapd.conf") + " -h ldap://127.0.0.1:" + Port + "/ -d 0");
        // Polls up to 50 times at 100 ms, about 5 seconds. If slapd never listens, the base-entry
        // Add below throws on ldapadd's nonzero exit code.
        for (int i = 0; i < 50 && !Listening(); i++) Thread.Sleep(100);
        // The base entry goes first so that later entries under Base have a parent.
        Add("dn: " + Base + "\nobjectClass: dcObject\nobjectClass: organization\ndc: example\no: Example\n");
    }

    public string Url { get { return "LDAP://127.0.0.1:" + Port + "/" + Base; } }

    /// <summary>Adds LDIF entries as the directory's administrator.</summary>
    public void Add(string ldif)
    {
        // A GUID file name keeps concurrent Adds from overwriting each other's LDIF.
        string file = Path.Combine(m_folder, Guid.NewGuid().ToString("N") + ".ldif");
        File.WriteAllText(file, ldif);
        Process add = Start("ldapadd", "-x -D \"CN=admin," + Base + "\" -w secret -H ldap://127.0.0.1:" + Port + "/ -f " + file);
        // ExitCode can only be read after the process exits; stderr is read only on failure.
        add.WaitForExit();
        if (add.ExitCode != 0) throw new InvalidOperationException("ldapadd failed: " + add.StandardError.ReadToEnd());
    }

    public void Dispose()
    {
        m_slapd.Kill();
        m_slapd.WaitForExit();
    }

    private bool Listening()
    {
        try { using (new TcpClient("127.0.0.1", Port)) return true; }
        catch (SocketException) { return false; }
    }

    private static Process Start(string file, string arguments)
    {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    }
}
