/*
 * Runs the web application in a child process for one test class. The constructor copies the site
 * sources into a fresh folder, rewrites a few web.config settings there, launches the repository's
 * host start script through bash on a free loopback port and polls until the error page answers.
 * Tests then call Get and PostBack; each response becomes a Page whose input and select values are
 * scraped from the HTML, so a later post carries the same form state back. Setting, SetSetting and
 * Log read and edit files in that copy, and Dispose sends SIGTERM to the host and stops the SMTP
 * server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// The web application run the way its README starts it (EFTWebmail/host/start.sh: nginx in front of
/// fastcgi-mono-server4 on 127.0.0.1) over a copy of the web root, so that saving settings leaves the
/// repository's web.config alone. The EFT Server stand-in is the tests' definition; SMTP is the tests' own.
/// </summary>
public class WebHost : IDisposable
{
    /// <summary>
    /// Each fixture instance gets its own copy under the run folder.
    /// </summary>
    public readonly string Root = Path.Combine(TestEnvironment.Folder, TestEnvironment.Unique("web"));
    public readonly int Port = FreePort();
    /// <summary>
    /// In-process SMTP receiver on a random loopback port; the constructor writes that port into
    /// the copied web.config.
    /// </summary>
    public readonly netDumbster.smtp.SimpleSmtpServer Smtp = netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
    private readonly Process m_host;

    public WebHost()
    {
        // Forces TestEnvironment's static set-up, so the definition copy and its environment
        // variable exist before the host process starts and inherits them.
        TestEnvironment.Use();
        string source = Path.Combine(TestEnvironment.RepositoryRoot, "EFTWebmail", "src", "EFTWebmail");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The +1 drops the path separator after the source folder.
            string relative = file.Substring(source.Length + 1);
            // A prefix test, so any top-level entry whose name merely begins with these words is
            // skipped too, e.g. "objects/a.txt" as well as "obj/a.txt".
            if (relative.StartsWith("node_modules") || relative.StartsWith("obj") || relative.StartsWith("temp")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative)));
            File.Copy(file, Path.Combine(Root, relative));
        }
        // These edits happen before the host starts, so the application reads them at start-up.
        SetSetting("SMTPServerPort", Smtp.Configuration.Port.ToString());
        SetSetting("SettingsLevel", "WebSAT");
        SetSetting("LogPath", Path.Combine(Root, "log"));
        SetSetting("LogLevel", "4");

        var start = new ProcessStartInfo("bash", "\"" + Path.Combine(TestEnvironment.RepositoryRoot, "EFTWebmail", "host", "start.sh") + "\" \"" + Root + "\" " + Port)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["SMTP_EXTERNAL"] = "1";
        m_host = Process.Start(start);
        // Asynchronous reading keeps the redirected pipes drained; otherwise a full pipe buffer
        // can block the child.
        m_host.BeginOutputReadLine();
        m_host.BeginErrorReadLine();
        // Polls up to 120 times at 500 ms, about 60 seconds. If the host never answers, the
        // constructor still returns, and the tests' own requests fail.
        for (int i = 0; i < 120 && !Ready(); i++) Thread.Sleep(500);
    }

    public void Dispose()
    {
        // Signals the bash process by id, then waits up to 10 seconds for it to exit.
        Process.Start("kill", "-TERM " + m_host.Id).WaitForExit();
        m_host.WaitForExit(10000);
        Smtp.Stop();
    }

    public string Setting(string key)
    {
        // Expects key before value in the same tag; returns an empty string when the key is not
        // found.
        return Regex.Match(File.ReadAllText(Path.Combine(Root, "web.config")), "key=\"" + key + "\" value=\"([^\"]*)\"").Groups[1].Value;
    }

    public void SetSetting(string key, string value)
    {
        string file = Path.Combine(Root, "web.config");
        // "${1}" rather than "$1" keeps a value that starts with a digit from being read as a
        // group number: "$1" followed by "4" would mean group 14. When the key is not found, the
        // file is rewritten unchanged.
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "(key=\"" + key + "\" value=\")[^\"]*\"", "${1}" + value + "\""));
    }

    /// <summary>
    /// Joins every file in the log folder with newlines; throws if the folder does not exist yet.
    /// </summary>
    public string Log { get { return string.Join("\n", Directory.GetFiles(Path.Combine(Root, "log")).Select(File.ReadAllText)); } }

    private bool Ready()
    {
        // GetResponse throws WebException on refused connections and on error statuses, and both
        // count as not ready.
        try { return Get("Error.aspx").Html.Contains("lblErrMsg"); }
        catch (WebException) { return false; }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, which is released at once so the host
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public Page Get(string path) { return Request(path, null); }

    /// <summary>Posts the page's form back as a browser would, with the fields changed and the button pressed.</summary>
    public Page PostBack(Page page, string submitName, IDictionary<string, string> changes = null, string eventTarget = "")
    {
        // Copies the fields, so the Page itself stays unchanged. An empty __EVENTTARGET means a
        // plain button submit; a control name makes the server raise that control's postback
        // event.
        var fields = new Dictionary<string, string>(page.Fields) { ["__EVENTTARGET"] = eventTarget };
        // Page skips submit inputs, so the pressed button is added here, as a browser sends only
        // the button that was clicked.
        if (submitName != null) fields[submitName] = "Save";
        foreach (var change in changes ?? new Dictionary<string, string>())
        {
            // A null change removes the field, the way a browser leaves out an unchecked checkbox.
            if (change.Value == null) fields.Remove(change.Key);
            else fields[change.Key] = change.Value;
        }
        string body = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
        return Request(page.Path, body);
    }

    private Page Request(string path, string body)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/" + path);
        request.UserAgent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";
        request.Timeout = 120000;
        if (body != null)
        {
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        }
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
            return new Page(path.Split('?')[0], reader.ReadToEnd());
    }

    /// <summary>
    /// Form state scraped from returned HTML with regular expressions; expects double-quoted
    /// attributes.
    /// </summary>
    public class Page
    {
        public readonly string Path, Html;
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();

        public Page(string path, string html)
        {
            Path = path;
            Html = html;
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type"), name = Attribute(input.Value, "name");
                // Skips unnamed inputs, submit buttons, and checkboxes or radios without "checked"
                // anywhere in the tag.
                if (name == "" || type == "submit" || ((type == "checkbox" || type == "radio") && !input.Value.Contains("checked"))) continue;
                // A checked checkbox with no value attribute is sent as "on", as a browser does.
                Fields[WebUtility.HtmlDecode(name)] = WebUtility.HtmlDecode(Attribute(input.Value, "value") == "" && type == "checkbox" ? "on" : Attribute(input.Value, "value"));
            }
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]*)\"[\\s\\S]*?</select>"))
            {
                // Only an option written with selected before value is recognised; a select
                // without one stays out of Fields.
                Match selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (selected.Success) Fields[WebUtility.HtmlDecode(select.Groups[1].Value)] = WebUtility.HtmlDecode(selected.Groups[1].Value);
            }
        }

        /// <summary>The value shown by the control whose id ends with this name.</summary>
        public string Value(string id)
        {
            // Matches by the last segment of the server name, so "EFTSite" finds
            // "ctl00$cphCenter$EFTSite"; returns null when the control is not on the page.
            string key = Fields.Keys.FirstOrDefault(k => k.EndsWith("$" + id));
            return key == null ? null : Fields[key];
        }

        /// <summary>
        /// False both for an unchecked box and for a control that is absent.
        /// </summary>
        public bool Checked(string id) { return Value(id) == "on"; }

        private static string Attribute(string tag, string name)
        {
            // The leading whitespace keeps "name" from matching inside an attribute such as
            // "data-name"; returns an empty string when the attribute is absent.
            return Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"").Groups[1].Value;
        }
    }
}
