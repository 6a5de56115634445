/*
 * Integration tests that drive the hosted web application over HTTP, with one WebHost shared per
 * class through the xunit class fixture. They read pages, switch tabs of the settings page with
 * postbacks, save forms, and then check web.config, the log and the error page. One test runs
 * headless Chromium against a helper page to exercise client-side validation. Saving web.config
 * restarts the application, so AfterRestart polls until a page shows the expected text. Tests that
 * put the application into an error state save working values again before they end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class WebTests : IClassFixture<WebHost>
{
    /// <summary>
    /// Server-side name prefix of the centre placeholder's controls; joined with a control id it
    /// gives the posted field name.
    /// </summary>
    private const string Center = "ctl00$cphCenter$";
    private readonly WebHost m_web;

    /// <summary>
    /// xunit passes in the shared fixture, so every test in this class uses the same running host.
    /// </summary>
    public WebTests(WebHost web) { m_web = web; }

    private WebHost.Page Tab(string tab)
    {
        // A fresh GET supplies current hidden form state. The postback then targets the left
        // pane's link button for the tab, with no submit button.
        WebHost.Page page = m_web.Get("adhocadmin.aspx");
        return m_web.PostBack(page, null, null, "ctl00$cphLeft$lBtn" + tab);
    }

    /// <summary>Saving writes web.config, which restarts the application: wait until it answers again.</summary>
    private WebHost.Page AfterRestart(string path, string expected)
    {
        WebHost.Page page = null;
        // Up to 60 tries at 500 ms, about 30 seconds. Returns the last page fetched, or null if
        // the application never answered; callers assert on the result.
        for (int i = 0; i < 60 && (page == null || !page.Html.Contains(expected)); i++)
        {
            Thread.Sleep(500);
            // Requests fail while the application restarts; those failures are ignored and the
            // loop retries.
            try { page = m_web.Get(path); } catch (System.Net.WebException) { }
        }
        return page;
    }

    [Fact]
    public void StartUpConnectsCountsTheTrialAndLogs()
    {
        // These are checked right after fixture start-up, so they reflect what the application
        // created when it started.
        Assert.True(Directory.Exists(Path.Combine(TestEnvironment.SiteRoot, "WebSAT")));
        Assert.True(File.Exists(Path.Combine(m_web.Root, "temp", "data.dll")));
        Assert.Contains("Testing connection with EFT Server", m_web.Log);
        Assert.Contains("User Settings Template created in [/WebSAT/]", m_web.Log);
        Assert.Contains("Could not get HttpRuntime, but application_start is happening.", m_web.Log);
        Assert.DoesNotContain("ConfigurationError", m_web.Get("Error.aspx").Html);
    }

    [Fact]
    public void MasterPageGivesTitleStylesheetScriptsAndScriptManager()
    {
        string html = m_web.Get("expiredversion.aspx").Html;
        Assert.Contains("CaldaVel &reg; Secure Ad Hoc Transfer Module", html);
        Assert.Contains("href=\"/assets/css/jqModal.css\"", html);
        foreach (string script in new[] { "jQuery.js", "jqModal.js", "CaldaVel.js" })
        {
            Assert.Contains("src=\"/assets/js/" + script + "\"", html);
            // Checks that each script URL serves script text, not an error page.
            Assert.Contains("function", m_web.Get("assets/js/" + script).Html);
        }
        Assert.Contains("Sys.Application.initialize();", html);
    }

    [Fact]
    public void TrialAndErrorPagesShowTheirMessages()
    {
        Assert.Contains("Trial Mode, which limits the application to 10 transactions", m_web.Get("expiredversion.aspx").Html);
        Assert.Contains("Your message has been sent succesfully!", m_web.Get("expiredversion.aspx?op=1").Html);
        // An empty error label means start-up found no configuration errors.
        Assert.Contains("<span id=\"ctl00_cphCenter_lblErrMsg\"></span>", m_web.Get("Error.aspx").Html);
    }

    [Fact]
    public void SettingsPageShowsEachTabWithTheSavedValues()
    {
        WebHost.Page general = m_web.Get("adhocadmin.aspx");
        Assert.Equal("127.0.0.1", general.Value("EFTServerIPAddress"));
        Assert.Equal("MySite", general.Value("EFTSite"));
        Assert.Equal("0", general.Value("SMTPAuthenticate"));
        Assert.Equal("4", general.Value("LogLevel"));
        // The password box is empty, and the stored EFTAdminPassword value (asserted in web.config
        // later) does not appear anywhere in the HTML.
        Assert.Equal("", general.Value("EFTAdminPassword"));
        Assert.DoesNotContain("YWRtaW4=", general.Html);
        // Only the active tab's controls are rendered, so other tabs' fields are absent.
        Assert.Null(general.Value("URLPattern"));

        WebHost.Page advanced = Tab("Advanced");
        Assert.Equal("http://127.0.0.1:8080/", advanced.Value("URLPattern"));
        Assert.Equal("0", advanced.Value("EmailTemplateFormat"));
        Assert.True(advanced.Checked("RemoveImageLogoAttachment"));
        Assert.Null(advanced.Value("EFTSite"));

        WebHost.Page security = Tab("SecurityPolicy");
        Assert.Equal("1", security.Value("EmailBehavior"));
        // Compared with web.config instead of a fixed number, because another test saves
        // Expirydays and xunit does not fix test order.
        Assert.Equal(m_web.Setting("Expirydays"), security.Value("Expirydays"));
        string download = m_web.Setting("DefaultPermissionMask"), upload = m_web.Setting("UploadPermissionMask");
        // Each checkbox must agree with whether the mask character at its index is 'x'.
        Assert.Equal(download[0] == 'x', security.Checked("DefaultPermissionMask_Upload"));
        Assert.Equal(download[1] == 'x', security.Checked("DefaultPermissionMask_Download"));
        Assert.Equal(download[8] == 'x', security.Checked("DefaultPermissionMask_ShowFilesAndFolders"));
        Assert.Equal(upload[0] == 'x', security.Checked("UploadPermissionMask_Upload"));
        Assert.Equal(upload[2] == 'x', security.Checked("UploadPermissionMask_Append"));
        Assert.Equal("", security.Value("DestinationDomainBox"));

        WebHost.Page ldap = Tab("LDAP");
        Assert.Equal("mail", ldap.Value("SenderEmailDisplayAttribute"));
        Assert.Equal("Subtree", ldap.Value("Scope"));
        Assert.False(ldap.Checked("SetFromFieldWithEmail"));
    }

    [Fact]
    public void SettingsPageHelpAndRequiredFields()
    {
        WebHost.Page page = m_web.Get("adhocadmin.aspx");
        Assert.Contains("<div id=\"help_EFTSite\" class=\"helpItem\" style=\"display:none\">EFT site on which the temporary accounts are created.</div>", page.Html);
        Assert.Contains("$('#ctl00_cphCenter_EFTSite').focus(function() { ShowHelp('EFTSite'); })", page.Html);
        // Each required field of the General tab has its validator and a callout with its message.
        Assert.Contains("id=\"ctl00_cphCenter_rfvEFTSite\"", page.Html);
        Assert.Contains("data-validator=\"ctl00_cphCenter_rfvEFTSite\"", page.Html);
        Assert.Contains("The EFT site is required.", page.Html);
        Assert.Contains("src=\"assets/images/warning.gif\"", page.Html);
        Assert.Contains("id=\"ctl00_cphCenter_rfvEFTSite\"", Tab("General").Html);

        // With nohelp=1 the page lists settings keys that have no help entry.
        string missing = m_web.Get("adhocadmin.aspx?nohelp=1").Html;
        Assert.Contains("The following keys do not have help entries:", missing);
        Assert.Contains("<li>UsernamePasswordTemplate</li>", missing);
        Assert.DoesNotContain("<li>EFTSite</li>", missing);
    }

    /// <summary>A page of the test's own beside the settings page, that clears a required field and saves.</summary>
    private const string BrowserCheck = @"<html><body><div id='out'>pending</div><iframe id='f' src='adhocadmin.aspx'></iframe><script>
var f = document.getElementById('f'), loads = 0;
f.onload = function () {
  var w = f.contentWindow, d = w.document;
  if (loads++ > 0) { document.getElementById('out').textContent = 'posted back'; return; }
  setTimeout(function () {
    d.getElementById('ctl00_cphCenter_EFTSite').value = '';
    d.getElementById('ctl00_cphCenter_btnSaveGeneral').click();
    setTimeout(function () {
      if (loads > 1) return;
      document.getElementById('out').textContent = 'callout ' + d.getElementById('ctl00_cphCenter_vceEFTSite').style.display +
        ', other ' + d.getElementById('ctl00_cphCenter_vceSMTPServer').style.display;
    }, 1500);
  }, 500);
};
</script></body></html>";

    [Fact]
    public void ABrowserRefusesAnEmptyRequiredFieldWithItsCallout()
    {
        // Written into the web root so it is served from the same origin as the settings page,
        // which lets its script reach the iframe's document. It clears EFTSite, clicks save and
        // after 1.5 s reports the two callouts' display; a second iframe load means the form
        // posted back, and then it reports "posted back" instead.
        File.WriteAllText(Path.Combine(m_web.Root, "admin-check.html"), BrowserCheck);
        // --virtual-time-budget lets the page's timers run before --dump-dom prints the final DOM
        // to standard output.
        var chromium = new System.Diagnostics.ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
            "--disable-background-networking --disable-component-update --disable-sync --user-data-dir=" + Path.Combine(m_web.Root, "chromium") +
            " --virtual-time-budget=8000 --dump-dom http://127.0.0.1:" + m_web.Port + "/admin-check.html")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var browser = System.Diagnostics.Process.Start(chromium))
        {
            // Standard error is drained asynchronously while standard output is read to the end.
            browser.BeginErrorReadLine();
            string dom = browser.StandardOutput.ReadToEnd();
            browser.WaitForExit();
            // Only the EFTSite callout is shown, and the SMTP server's stays hidden.
            Assert.Contains("<div id=\"out\">callout block, other none</div>", dom);
        }
        // The unchanged web.config confirms that the save never reached the server.
        Assert.Equal("MySite", m_web.Setting("EFTSite"));
    }

    [Fact]
    public void SavingSettingsWritesWebConfigAndAConfigurationErrorGatesThePages()
    {
        WebHost.Page security = Tab("SecurityPolicy");
        // Posting null for the upload checkbox removes it, as unchecking would.
        m_web.PostBack(security, Center + "btnSaveSecurityPolicy", new Dictionary<string, string>
        {
            [Center + "DefaultPermissionMask_Delete"] = "on",
            [Center + "UploadPermissionMask_Upload"] = null,
            [Center + "DestinationDomainBox"] = "blocked.com",
            [Center + "Expirydays"] = "3",
        });
        Assert.Equal("-x-x----x--", m_web.Setting("DefaultPermissionMask"));
        Assert.Equal("-xx-----x--", m_web.Setting("UploadPermissionMask"));
        // A blocked domain alone also turns filtering on and leaves the white list as "*".
        Assert.Equal("True", m_web.Setting("EnableEmailFiltering"));
        Assert.Equal("*", m_web.Setting("WhiteListDestinationDomain"));
        Assert.Equal("blocked.com", m_web.Setting("BlackListDestinationDomain"));
        Assert.Equal("3", m_web.Setting("Expirydays"));

        // Waits until the restarted application renders the General tab with the site name again.
        WebHost.Page general = AfterRestart("adhocadmin.aspx", "value=\"MySite\"");
        // The domain and user name typed together are split into separate settings on save.
        m_web.PostBack(general, Center + "btnSaveGeneral", new Dictionary<string, string>
        {
            [Center + "EFTSite"] = "NoSuchSite",
            [Center + "SendUserName"] = "CORP\\bob",
            [Center + "SendPassword"] = "secret",
            [Center + "LogLevel"] = "0",
        });
        Assert.Equal("NoSuchSite", m_web.Setting("EFTSite"));
        Assert.Equal("CORP", m_web.Setting("SMTPDomain"));
        Assert.Equal("bob", m_web.Setting("SendUserName"));
        Assert.Equal("c2VjcmV0", m_web.Setting("SendPassword"));
        // The admin password box was posted empty, and the stored value is expected to be left as
        // it was.
        Assert.Equal("YWRtaW4=", m_web.Setting("EFTAdminPassword"));
        // Log level 0 is expected to switch log files off.
        Assert.Equal("False", m_web.Setting("UseLogFiles"));
        Assert.Equal("False", m_web.Setting("EnableEmailFiltering"));

        // An unknown site gates the pages: the error page lists the message, and other pages show
        // the same list.
        WebHost.Page gated = AfterRestart("Error.aspx", "ErrorBulletedList");
        Assert.Contains("<li>EFT Site &#39;NoSuchSite&#39; doesn&#39;t exist in EFT Server.</li>", gated.Html);
        Assert.Contains("ErrorBulletedList", m_web.Get("expiredversion.aspx").Html);
        general = m_web.Get("adhocadmin.aspx");
        // The displayed user name is the domain and name joined again.
        Assert.Equal("CORP\\bob", general.Value("SendUserName"));
        // Fields not listed keep the page's values; this restores the site and logging for later
        // tests.
        m_web.PostBack(general, Center + "btnSaveGeneral", new Dictionary<string, string> { [Center + "EFTSite"] = "MySite", [Center + "LogLevel"] = "4" });
        Assert.Contains("lblErrMsg", AfterRestart("Error.aspx", "lblErrMsg").Html);
        // The restart caused by the save is expected to leave the application_end line in the log.
        Assert.Contains("Could not get HttpRuntime, but application_end is happening.", m_web.Log);
    }

    [Fact]
    public void StartUpReportsMissingDirectorySettingsWhenTheFromFieldComesFromTheDirectory()
    {
        WebHost.Page ldap = Tab("LDAP");
        // Turns the directory-based From field on while clearing the settings it needs.
        var empty = new Dictionary<string, string>
        {
            [Center + "SetFromFieldWithEmail"] = "on", [Center + "Attributes"] = "", [Center + "SearchFilter"] = "", [Center + "SenderEmailDisplayAttribute"] = "",
        };
        m_web.PostBack(ldap, Center + "btnSaveLDAP", empty);
        Assert.Equal("True", m_web.Setting("SetFromFieldWithEmail"));
        WebHost.Page gated = AfterRestart("Error.aspx", "ErrorBulletedList");
        Assert.Contains("Path, SearchFilter, Attributes or SenderEmailDisplayAttribute of the ActiveConfiguration section is missing or is Empty", gated.Html);

        // Null removes the checkbox, unchecking it, and the directory settings are given values so
        // start-up is clean again.
        m_web.PostBack(Tab("LDAP"), Center + "btnSaveLDAP", new Dictionary<string, string>
        {
            [Center + "SetFromFieldWithEmail"] = null, [Center + "Attributes"] = "mail", [Center + "SearchFilter"] = "(uid=%USER.LOGIN%)", [Center + "SenderEmailDisplayAttribute"] = "mail",
        });
        Assert.Equal("False", m_web.Setting("SetFromFieldWithEmail"));
        Assert.Contains("lblErrMsg", AfterRestart("Error.aspx", "lblErrMsg").Html);
    }
}
