/*
 * Tests the ad hoc transfer engine against TestEnvironment: input validation, temporary accounts,
 * ARM logging, notification mail, configuration checks, trial counting and parsing helpers. Each
 * test gets a fresh instance. The constructor starts a netDumbster SMTP server on a random
 * loopback port, points the engine at it, and redirects the static template paths and the trial
 * data file into a unique folder. Most tests build an account in state 1 with FinalizedAccount,
 * call the engine, and read the delivered mail through WaitForMail and Body. ReceiveOne stands in
 * for the SMTP server when multipart mail must be parsed. Tests change static configuration
 * directly, and Dispose stops the SMTP server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using CaldaVel.EFTServices;
using SimpleSmtpServer = netDumbster.smtp.SimpleSmtpServer;
using SmtpMessage = netDumbster.smtp.SmtpMessage;
using MimeKit;
using Xunit;
using Status = CaldaVel.EFTAdhoc.Services.EFTAdhoc.EFTAdhocValidationStatus;

public class SATEngineTests : IDisposable
{
    /// <summary>
    /// A random port keeps instances from colliding; the constructor passes the port to
    /// ConfigureEngine so the engine's outgoing mail lands here.
    /// </summary>
    private readonly SimpleSmtpServer m_smtp = netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
    /// <summary>
    /// A unique folder per instance keeps template files written by one test out of another.
    /// </summary>
    private readonly string m_templates = Path.Combine(TestEnvironment.Folder, TestEnvironment.Unique("templates"));
    private readonly Site m_site = new Site("MySite");

    public SATEngineTests()
    {
        TestEnvironment.Use();
        TestEnvironment.ConfigureEngine(m_smtp.Configuration.Port);
        Directory.CreateDirectory(m_templates);
        foreach (string name in new[] { "UsernamePasswordTemplate", "UsernameMessageTemplate", "PasswordMessageTemplate", "SingleClickAuthMessageTemplate", "ErrorReportTemplate" })
        {
            // Reflection sets the static MailContent path fields. Each of the five templates gets
            // an .htm path for HTML and a TextPlain .txt path. No files are created here; tests
            // that need a template write it themselves.
            typeof(CaldaVel.EFTAdhoc.Common.Configuration.MailContent).GetField(name).SetValue(null, Path.Combine(m_templates, name + ".htm"));
            typeof(CaldaVel.EFTAdhoc.Common.Configuration.MailContent).GetField(name + "TextPlain").SetValue(null, Path.Combine(m_templates, name + ".txt"));
        }
        // Initiate loads the trial state from this per-instance path, and the assertion checks
        // that a fresh data file leaves transactions to use.
        Registration.DataFile = Path.Combine(m_templates, "temp", "data.dll");
        Registration.Initiate();
        Assert.False(Registration.IsVersionExpired());
    }

    public void Dispose() { m_smtp.Stop(); }

    private static string Body(SmtpMessage message)
    {
        // Joins the part bodies and undoes only the quoted-printable pieces the assertions need.
        // Soft line breaks "=\r\n" are dropped, "=3D" becomes "=", and "=C2=AE" becomes ®. Any
        // other escaped byte stays encoded.
        return string.Join("", message.MessageParts.Select(p => p.BodyData)).Replace("=\r\n", "").Replace("=3D", "=").Replace("=C2=AE", "®");
    }

    private SmtpMessage[] WaitForMail(int count)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds. It returns whatever has arrived even
        // when that is fewer than count, so the caller's assertions report the shortfall.
        for (int i = 0; i < 100 && m_smtp.ReceivedEmailCount < count; i++) Thread.Sleep(100);
        return m_smtp.ReceivedEmail;
    }

    /// <summary>Creates a temporary account in state 1 the way the send page does.</summary>
    private string FinalizedAccount(out string password, bool allowUploads = false)
    {
        string user = EFTAdhoc.GenerateTemporaryAccount();
        // The password is generated from the user name before the account exists, in the same
        // order the send page uses.
        password = EFTAdhoc.GeneratePassword(user);
        EFTAdhoc.createTemporaryUser(user, password);
        // Finalizing moves the account from state 0 to state 1, the only state in which
        // sendEmailNotifications accepts it. allowUploads chooses whether upload rights join the
        // download rights.
        EFTAdhoc.finalizeTemporaryUserInformation(user, "Bob", "desc", "", "", "bob@example.com", "c1", "c2", "c3", "", allowUploads);
        return user;
    }

    [Fact]
    public void ValidateGivesEachRuleItsOwnStatus()
    {
        string[] files = { "a.txt" };
        // A single file and valid To and From addresses give the baseline Ok; each line below
        // breaks one rule.
        Assert.Equal(Status.Ok, EFTAdhoc.validate("bob@example.com", "alice@example.com", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_ToIsEmpty, EFTAdhoc.validate("", "alice@example.com", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_FromIsEmpty, EFTAdhoc.validate("bob@example.com", "", "", "", "s", "b", false, false, files));
        // A null file list is an error, while an empty array passes when the first boolean is
        // true.
        Assert.Equal(Status.Error_FilesNull, EFTAdhoc.validate("bob@example.com", "alice@example.com", "", "", "s", "b", false, false, null));
        Assert.Equal(Status.Ok, EFTAdhoc.validate("bob@example.com", "alice@example.com", "", "", "s", "b", true, false, new string[0]));
        Assert.Equal(Status.Error_ToIsInvalid, EFTAdhoc.validate("bob", "alice@example.com", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_FromIsInvalid, EFTAdhoc.validate("bob@example.com", "alice", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_CcIsInvalid, EFTAdhoc.validate("bob@example.com", "alice@example.com", "carol", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_BccIsInvalid, EFTAdhoc.validate("bob@example.com", "alice@example.com", "", "dave@", "s", "b", false, false, files));
        // Every address in a semicolon-separated list is checked, and a trailing semicolon leaves
        // no empty entry to reject.
        Assert.Equal(Status.Error_ToIsInvalid, EFTAdhoc.validate("bob@example.com; carol", "alice@example.com", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Ok, EFTAdhoc.validate("bob@example.com; carol@example.com;", "alice@example.com", "", "", "s", "b", false, false, files));

        // With filtering on, a "*" whitelist and a blocked.com blacklist reject any To, Cc or Bcc
        // address in blocked.com. A comma also separates addresses, as the next assertion shows.
        Configuration.Adhoc.EnableEmailFiltering = true;
        Configuration.Adhoc.WhiteListDestinationDomain = "*";
        Configuration.Adhoc.BlackListDestinationDomain = "blocked.com";
        Assert.Equal(Status.Error_ToContainsRestrictedDomains, EFTAdhoc.validate("bob@blocked.com", "alice@example.com", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_ToContainsRestrictedDomains, EFTAdhoc.validate("bob@example.com,eve@blocked.com", "alice@example.com", "", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_CcContainsRestrictedDomains, EFTAdhoc.validate("bob@example.com", "alice@example.com", "c@blocked.com", "", "s", "b", false, false, files));
        Assert.Equal(Status.Error_BccContainsRestrictedDomains, EFTAdhoc.validate("bob@example.com", "alice@example.com", "", "d@blocked.com", "s", "b", false, false, files));
        // A partner.com whitelist with a "*" blacklist admits only partner.com. Turning filtering
        // off then admits any domain.
        Configuration.Adhoc.WhiteListDestinationDomain = "partner.com";
        Configuration.Adhoc.BlackListDestinationDomain = "*";
        Assert.True(EFTAdhoc.isValidEmailDomain("bob@partner.com"));
        Assert.False(EFTAdhoc.isValidEmailDomain("bob@example.com"));
        Configuration.Adhoc.EnableEmailFiltering = false;
        Assert.True(EFTAdhoc.isValidEmailDomain("bob@example.com"));
    }

    [Fact]
    public void CreatesTheTemporaryAccountAndPreparesItForUpload()
    {
        string user = EFTAdhoc.GenerateTemporaryAccount();
        // The generated name's length follows TempUserNameLength, and the password holds at least
        // one capital and one digit.
        Assert.Equal(Configuration.Adhoc.TempUserNameLength, user.Length);
        string password = EFTAdhoc.GeneratePassword(user);
        Assert.Matches("[A-Z]", password);
        Assert.Matches("[0-9]", password);

        EFTAdhoc.createTemporaryUser(user, password);
        // Creation gives the account home /SAT/<user>, a "(STATE=0)" marker in FullName and a
        // one-day expiry in MM/dd/yyyy format.
        User created = UserHelper.GetDetail("MySite", user);
        Assert.Equal("/SAT/" + user, created.HomeFolder);
        Assert.Equal("(STATE=0)", created.FullName);
        Assert.Equal(DateTime.Today.AddDays(1).ToString("MM/dd/yyyy"), created.ExpirationDate);
        Assert.True(Directory.Exists(m_site.GetPhysicalPath("/SAT/" + user)));
        Assert.Contains(user, new UserTemplate("MySite", "SAT").GetUserNames());
        Assert.True(m_site.ValidatePassword(user, password));

        // Preparing for upload grants upload, append, folder creation and listing on the home
        // folder, but not download. An unknown user throws ApplicationException.
        EFTAdhoc.PrepareAccountforTempUpload(user);
        var permission = TestEnvironment.Permissions("/SAT/" + user).Single();
        Assert.True(permission.FileUpload && permission.FileAppend && permission.DirCreate && permission.DirList);
        Assert.False(permission.FileDownload);
        Assert.Throws<ApplicationException>(() => EFTAdhoc.PrepareAccountforTempUpload("nosuchuser"));
    }

    [Fact]
    public void FinalizeSetsExpiryContactPermissionsAndCountsATransaction()
    {
        // Registration is static, so the counter is captured before finalizing to check an
        // increase of exactly one.
        int before = Registration.CurrentTransactions;
        string password;
        string user = FinalizedAccount(out password);
        User account = UserHelper.GetDetail("MySite", user);
        Assert.Equal(DateTime.Today.AddDays(Configuration.Adhoc.Expirydays).ToString("MM/dd/yyyy"), account.ExpirationDate);
        Assert.Equal("bob@example.com", account.Email);
        Assert.Equal(new[] { "c1", "c2", "c3" }, new[] { account.CustomField1, account.CustomField2, account.CustomField3 });
        // Finalizing rewrites FullName as the state marker, the display name and a URL marker.
        Assert.Equal("(STATE=1)Bob(URL=http://127.0.0.1/sat/)", account.FullName);
        Assert.Equal(before + 1, Registration.CurrentTransactions);
        // Without uploads the account gets download, list and show-in-list rights only.
        var download = TestEnvironment.Permissions("/SAT/" + user).Single();
        Assert.True(download.FileDownload && download.DirList && download.DirShowInList);
        Assert.False(download.FileUpload || download.FileAppend || download.FileDelete);

        // With allowUploads true, OR joins the download and upload sets, so both file rights
        // appear. Under AND, neither file right remains while DirList does.
        Configuration.Adhoc.PermissionOperator = PermissionOperatorTypes.OR;
        string uploader = FinalizedAccount(out password, true);
        var both = TestEnvironment.Permissions("/SAT/" + uploader).Single();
        Assert.True(both.FileUpload && both.FileDownload && both.FileAppend);
        Configuration.Adhoc.PermissionOperator = PermissionOperatorTypes.AND;
        string common = FinalizedAccount(out password, true);
        var and = TestEnvironment.Permissions("/SAT/" + common).Single();
        Assert.False(and.FileUpload || and.FileDownload);
        Assert.True(and.DirList);

        // Finalizing an account already in state 1 throws.
        Assert.Throws<ApplicationException>(() => EFTAdhoc.finalizeTemporaryUserInformation(user, "Bob", "", "", "", "bob@example.com", "", "", "", "", false));
    }

    [Fact]
    public void RecordsTheTransactionInArmOnlyWhenItIsOn()
    {
        var files = new List<EFTFileInfo> { new EFTFileInfo("a.pdf", 10, DateTime.Now), new EFTFileInfo("b.txt", 20, DateTime.Now) };
        // The ARM log rows are tab-separated: field 0 is the row type and field 1 the transaction
        // ID. The last SATTransaction row for tmpuser1 supplies the ID that groups this
        // transaction's rows.
        Assert.True(EFTAdhoc.logTransactionToDatabase("10.1.1.1", "tmpuser1", "pw", 7, "alice@example.com", "bob@example.com;b2@example.com", "c@example.com", "d@example.com", "Subject 1", "Body", files));
        string[] rows = File.ReadAllLines(TestEnvironment.ArmLog);
        string id = rows.Last(r => r.StartsWith("SATTransaction") && r.Contains("tmpuser1")).Split('\t')[1];
        string[] mine = rows.Where(r => r.Split('\t')[1] == id).ToArray();
        // After the transaction row, each file gets one SATFile row. Each address gets one
        // SATEmail row: the two To addresses split on ";", then the Cc, then the Bcc.
        Assert.Equal(new[] { "SATFile", "SATFile", "SATEmail", "SATEmail", "SATEmail", "SATEmail" }, mine.Skip(1).Select(r => r.Split('\t')[0]));
        // Skip(3) passes the transaction row and both file rows. Field 3 is 0 for each To row, 1
        // for Cc and 2 for Bcc, giving 0, 0, 1, 2.
        Assert.Equal(new[] { "0", "0", "1", "2" }, mine.Skip(3).Select(r => r.Split('\t')[3]));

        // With ARM off the call still returns true but writes nothing. The finally block turns ARM
        // back on even when an assertion fails, so later tests see it enabled.
        new Server().IsARMEnabled = false;
        try
        {
            Assert.True(EFTAdhoc.logTransactionToDatabase("10.1.1.1", "tmpuser2", "pw", 7, "alice@example.com", "bob@example.com", "", "", "S", "B", files));
            Assert.DoesNotContain(File.ReadAllLines(TestEnvironment.ArmLog), r => r.Contains("tmpuser2"));
        }
        finally
        {
            new Server().IsARMEnabled = true;
        }
    }

    [Fact]
    public void SendsEachBehaviourInHtmlAndPlainText()
    {
        // Each behaviour maps to the To address of every message it should send; the array length
        // is the expected message count.
        var expected = new Dictionary<EmailBehaviorTypes, string[]>
        {
            { EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient, new[] { "bob@example.com" } },
            { EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient, new[] { "bob@example.com", "bob@example.com" } },
            { EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToSender, new[] { "alice@example.com", "alice@example.com" } },
            { EmailBehaviorTypes.UsernameToRecipientAndPasswordToSender, new[] { "bob@example.com", "alice@example.com" } },
            { EmailBehaviorTypes.SingleClickAuthentication, new[] { "bob@example.com" } },
        };
        // The "name?size?milliseconds" form is the one parsed in
        // FileInfoAndHelpersParseTheirFormats.
        var files = new List<EFTFileInfo> { new EFTFileInfo("report.pdf?1024?1353105518547") };
        foreach (EmailTemplateTypes format in new[] { EmailTemplateTypes.HTML, EmailTemplateTypes.PlainText })
        {
            Configuration.MailContent.EmailTemplateFormat = format;
            foreach (var behaviour in expected)
            {
                // Clearing first makes WaitForMail count only this send's messages.
                m_smtp.ClearReceivedEmail();
                Configuration.Adhoc.EmailBehavior = behaviour.Key;
                string password;
                // Each pass needs a new account, because a send moves the account to state 2 and a
                // second send is refused.
                string user = FinalizedAccount(out password);
                // The "<1>" subject and the "&" in the notes test escaping in each format.
                EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "Files <1>", "Notes & more", false, false, files);
                SmtpMessage[] mail = WaitForMail(behaviour.Value.Length);
                // Both lists are sorted, so the order in which messages arrive is not checked.
                Assert.Equal(behaviour.Value.OrderBy(a => a), mail.Select(m => m.ToAddresses.Single().Address).OrderBy(a => a));
                string all = string.Join("\n", mail.Select(Body));
                // Behaviours that split credentials must say the other part comes in a separate
                // email; the rest carry the username inline.
                Assert.Contains(behaviour.Key == EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToSender || behaviour.Key == EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient || behaviour.Key == EmailBehaviorTypes.UsernameToRecipientAndPasswordToSender ? "separate email" : "Username: " + user, all);
                Assert.Contains("Username: " + user, all);
                Assert.Contains(format == EmailTemplateTypes.HTML ? "Notes &amp; more" : "Notes & more", all);
                Assert.Contains("http://127.0.0.1/sat/", all);
                // The single-click link carries the URL-encoded Encode64 of "user:password". The
                // case-insensitive comparison ignores the letter case of percent escapes.
                if (behaviour.Key == EmailBehaviorTypes.SingleClickAuthentication)
                    Assert.Contains("?wtcQID=" + WebUtility.UrlEncode(GlobalFunction.Encode64(user + ":" + password)), all, StringComparison.OrdinalIgnoreCase);
                if (format == EmailTemplateTypes.PlainText)
                    Assert.DoesNotContain("<a ", all);
                // Only the first message's raw data is checked for a text/html part.
                Assert.Equal(format == EmailTemplateTypes.HTML, mail[0].Data.Contains("text/html"));
                // After sending, the account is in state 2.
                Assert.StartsWith("(STATE=2)", UserHelper.GetDetail("MySite", user).FullName);
            }
        }
    }

    /// <summary>Takes one message over SMTP on 127.0.0.1: netDumbster fails on Mono for multipart mail (AlternateView.ContentId is null there).</summary>
    private static MimeMessage ReceiveOne(Action send)
    {
        // The engine's SMTP port is pointed at a listener on a free loopback port chosen by
        // binding to 0.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Configuration.SMTP.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A background task plays a minimal SMTP server. It greets with 220, answers each command
        // with 250 OK until QUIT, and collects the message text after DATA.
        Task<string> received = Task.Run(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var data = new StringBuilder();
                writer.WriteLine("220 127.0.0.1");
                for (string line; (line = reader.ReadLine()) != "QUIT"; writer.WriteLine("250 OK"))
                {
                    if (line != "DATA") continue;
                    writer.WriteLine("354 go on");
                    // Lines are read until a lone "." arrives. A leading dot added by dot-stuffing
                    // is removed, and CRLF endings are restored for MimeKit.
                    for (string text; (text = reader.ReadLine()) != "."; ) data.Append(text.StartsWith(".") ? text.Substring(1) : text).Append("\r\n");
                }
                writer.WriteLine("221 bye");
                return data.ToString();
            }
        });
        // send runs on the calling thread. The listener is stopped even when send throws.
        try { send(); }
        finally { listener.Stop(); }
        // Result blocks until the task has read QUIT, then MimeKit parses the raw text.
        return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(received.Result)));
    }

    [Fact]
    public void HtmlMailCarriesTheLogoUtf8TextAndTheExpiryDays()
    {
        // Turning the logo attachment on and pointing ImageLogoPath at the template folder makes
        // the engine embed logo.gif from there.
        Configuration.MailContent.RemoveImageLogoAttachment = false;
        Configuration.MailContent.ImageLogoPath = m_templates + "/";
        File.WriteAllBytes(Path.Combine(m_templates, "logo.gif"), new byte[] { 71, 73, 70, 56, 57, 97 });
        string password;
        string user = FinalizedAccount(out password);
        MimeMessage mail = ReceiveOne(() => EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "S", "B", false, false, new List<EFTFileInfo>()));
        // The HTML part is the text part that references "cid:", and the logo is the only part
        // with a Content-ID.
        TextPart html = mail.BodyParts.OfType<TextPart>().Single(p => p.Text.Contains("cid:"));
        MimeEntity logo = mail.BodyParts.Single(p => p.ContentId != null);
        Assert.Equal("utf-8", html.ContentType.Charset, true);
        // The HTML must refer to the logo by its own Content-ID, closed by a single quote.
        Assert.Contains("cid:" + logo.ContentId + "'", html.Text);
        Assert.Contains("CaldaVel® Secure Ad Hoc Transfer", html.Text);
        // The 7 is the configured expiry, the same value GetExpirationDays returns in
        // AccountHelpersAnswer.
        Assert.Contains("expire in 7 days", html.Text);
        // The sent message no longer holds the logo file open.
        using (File.Open(Path.Combine(m_templates, "logo.gif"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
    }

    [Fact]
    public void SendsFromTemplateFilesWithAuthentication()
    {
        // Each %NAME% placeholder is filled in. The expected text shows that each file name is
        // followed by "\n", IMAGE_LOGO is empty in plain text, and EXPIRY_DAYS is 7.
        File.WriteAllText(Configuration.MailContent.UsernamePasswordTemplateTextPlain, "User %USERNAME% / %PASSWORD% at %URL%; files: %FILE_LIST%; logo [%IMAGE_LOGO%]; expires %EXPIRY_DAYS%");
        Configuration.MailContent.EmailTemplateFormat = EmailTemplateTypes.PlainText;
        Configuration.SMTP.AuthenticateMethod = SMTPAuthenticateTypes.BasicDigest;
        Configuration.SMTP.SendUserName = "sender";
        // The SMTP password setting is stored in Encode64 form.
        Configuration.SMTP.SendPassword = GlobalFunction.Encode64("secret");
        string password;
        string user = FinalizedAccount(out password);
        EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "S", "B", false, false,
            new List<EFTFileInfo> { new EFTFileInfo("a.txt", 1, DateTime.Now), new EFTFileInfo("b.txt", 2, DateTime.Now) });
        // TrimEnd and the CRLF-to-LF replacement make the comparison independent of line endings.
        Assert.Equal("User " + user + " / " + password + " at http://127.0.0.1/sat/; files: a.txt\nb.txt\n; logo []; expires 7",
            Body(WaitForMail(1).Single()).TrimEnd().Replace("\r\n", "\n"));

        // A template file that can't be read gives way to the default template.
        using (File.Open(Configuration.MailContent.UsernamePasswordTemplateTextPlain, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Contains("Your credentials", new MailHelper { MailValues = new System.Collections.Hashtable() }.GetMailContentFromTemplate(Configuration.MailContent.UsernamePasswordTemplateTextPlain));

        // A second send, or one for an account not in state 1, is refused.
        Assert.Throws<ApplicationException>(() => EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "S", "B", false, false, new List<EFTFileInfo>()));
        // An account that is only created, never finalized, is still in state 0 and is refused.
        string fresh = EFTAdhoc.GenerateTemporaryAccount();
        EFTAdhoc.createTemporaryUser(fresh, "Pw-12345678");
        Assert.Throws<ApplicationException>(() => EFTAdhoc.sendEmailNotifications(fresh, "Pw-12345678", "bob@example.com", "alice@example.com", "", "", "S", "B", false, false, new List<EFTFileInfo>()));
    }

    [Fact]
    public void SendsTheDelayedPasswordMailWhileAnotherThreadLogsAndLogsOneThatFails()
    {
        // With separate emails and PasswordEmailOffset 1, the username mail goes at once and the
        // password mail later. That is why exactly one message is present right after the call.
        Configuration.Adhoc.EmailBehavior = EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient;
        Configuration.Adhoc.PasswordEmailOffset = 1;
        string password;
        string user = FinalizedAccount(out password);
        EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "S", "B", false, false, new List<EFTFileInfo>());
        Assert.Equal(1, m_smtp.ReceivedEmailCount);
        // The test thread keeps logging for up to 10 seconds while the delayed password mail is
        // sent on another thread.
        for (DateTime until = DateTime.Now.AddSeconds(10); m_smtp.ReceivedEmailCount < 2 && DateTime.Now < until; )
            GlobalFunction.Log("busy", LogLevelTypes.Verbose);
        Assert.Contains(WaitForMail(2), m => Body(m).Contains("Password: " + password));

        // A delayed mail that can't be sent is logged, and the process goes on.
        user = FinalizedAccount(out password);
        // The SMTP server stops before the delayed mail goes out, so the send fails.
        EFTAdhoc.sendEmailNotifications(user, password, "bob@example.com", "alice@example.com", "", "", "S", "B", false, false, new List<EFTFileInfo>());
        m_smtp.Stop();
        // The log name uses the day, month and year without zero padding.
        string log = Path.Combine(Configuration.Adhoc.LogPath, "SAT_" + DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log");
        Func<string> logged = () => { lock (typeof(GlobalFunction)) return File.ReadAllText(log); };
        // Polls up to 100 times at 100 ms for the failure entry.
        for (int i = 0; i < 100 && !logged().Contains("Failed to send the delayed Message"); i++) Thread.Sleep(100);
        Assert.Contains("Failed to send the delayed Message", logged());
    }

    [Fact]
    public void ReportsAProblemFromTheErrorReportTemplate()
    {
        Configuration.MailContent.EmailTemplateFormat = EmailTemplateTypes.PlainText;
        // The error report uses the plain-text ErrorReport template, with %DATA% filled from the
        // ReportProblem argument.
        File.WriteAllText(Configuration.MailContent.ErrorReportTemplateTextPlain, "Problem: %DATA%");
        Assert.True(EFTAdhoc.ReportProblem("disk full"));
        SmtpMessage mail = WaitForMail(1).Single();
        // The recipient and sender addresses come from the configured environment.
        Assert.Equal("admin@example.com", mail.ToAddresses.Single().Address);
        Assert.Equal("sat@example.com", mail.FromAddress.Address);
        Assert.Equal("Problem: disk full", Body(mail).Trim());
    }

    [Fact]
    public void AccountHelpersAnswer()
    {
        string user = EFTAdhoc.GenerateTemporaryAccount();
        EFTAdhoc.createTemporaryUser(user, "Old-12345678");
        // The changed password takes effect on the site at once.
        EFTAdhoc.ChangeUserPassword(user, "New-12345678");
        Assert.True(m_site.ValidatePassword(user, "New-12345678"));

        Assert.Equal(7, EFTAdhoc.GetExpirationDays());
        Assert.Equal("http://127.0.0.1/eft/", EFTAdhoc.GetEFTHost());
        Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail = false;
        // Locking the From field needs SetFromFieldWithEmail. LockFromField alone leaves it
        // unlocked.
        Configuration.Adhoc.LockFromField = true;
        Assert.False(EFTAdhoc.FromFieldIsLocked());
        Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail = true;
        Assert.True(EFTAdhoc.FromFieldIsLocked());
        Configuration.ActiveDirectoryExtensions.SetFromFieldWithEmail = false;
        Assert.True(EFTAdhoc.AuthenticateUser(new GenericIdentity("alice")));
    }

    [Fact]
    public void SmartEmailNamesComeFromTheListedUsersAndAreCached()
    {
        // A unique settings level holds one user with a full name and an email, so the smart-email
        // lookup sees only that user.
        string level = TestEnvironment.Unique("staff");
        m_site.CreateUserSetting(level, "");
        string name = TestEnvironment.Unique("u");
        m_site.CreateUser(name, "Pw-1", 0, "", "Carol Smith", false, false, level);
        UserHelper.UpdateDetail("MySite", (bool?)true, name, "", false, "", false, false, "", "", "Carol Smith", "carol@example.com", true, true, true, true, true, true, true, "", "", "");
        Configuration.Adhoc.UseSmartEmailTextBoxes = true;
        Configuration.Adhoc.SmartEmailUsersSites = "MySite:" + level;
        Configuration.Adhoc.CacheDurationnEFTUsersMins = 1;
        // Removing the cached user list makes the first lookup rebuild it within the one-minute
        // cache time.
        Cache.Current.Remove("EFTUsers");

        // The result holds two strings: the display form, with known addresses shown as "(Full
        // Name)" and unknown ones kept, and the address form. Comma-separated input comes back
        // joined with semicolons.
        Assert.Equal(new[] { "(Carol Smith);other@example.com", "carol@example.com;other@example.com" }, EFTAdhoc.GetFriendlyName("carol@example.com,other@example.com"));
        // A name lookup ignores case and returns the stored casing.
        Assert.Equal(new[] { "(Carol Smith)", "carol@example.com" }, EFTAdhoc.GetFriendlyName("(carol smith)"));
        Assert.Equal("carol@example.com", EFTAdhoc.GetUsersforSmartEmails().Single().Email);

        // After the rename, the cached list still gives the old name.
        UserHelper.UpdateDetail("MySite", (bool?)true, name, "", false, "", false, false, "", "", "Carol Jones", "carol@example.com", true, true, true, true, true, true, true, "", "", "");
        Assert.Equal("(Carol Smith)", EFTAdhoc.GetFriendlyName("carol@example.com")[0]);
        // Replacing the entry with a zero-duration item forces the next lookup to rebuild the
        // list.
        Cache.Current["EFTUsers"] = new CacheItem(TimeSpan.Zero, null);
        Assert.Equal("(Carol Jones)", EFTAdhoc.GetFriendlyName("carol@example.com")[0]);
        // With smart email off, addresses come back unchanged.
        Configuration.Adhoc.UseSmartEmailTextBoxes = false;
        Assert.Equal("carol@example.com", EFTAdhoc.GetFriendlyName("carol@example.com")[0]);
    }

    [Fact]
    public void ValidateConfigurationChecksEachRuleAndConnects()
    {
        string level = TestEnvironment.Unique("SATLevel");
        Configuration.Adhoc.SettingsLevel = level;
        List<string> errors;
        // A valid configuration also creates the settings level's template and its folder.
        Assert.True(Configuration.ValidateConfiguration(out errors), string.Join("; ", errors));
        Assert.True(new UserTemplate("MySite", level).Exist());
        Assert.True(m_site.doesFolderExist("/" + level + "/"));

        Configuration.Adhoc.SystemEmail = "not-an-address";
        Configuration.Adhoc.TempUserNameLength = 5;
        Configuration.Adhoc.Expirydays = -2;
        Configuration.SMTP.AuthenticateMethod = SMTPAuthenticateTypes.NTLMChallenge;
        Configuration.SMTP.Domain = null;
        Configuration.MailContent.RemoveImageLogoAttachment = false;
        Configuration.MailContent.ImageLogoFileName = "";
        Configuration.Adhoc.SiteName = "NoSuchSite";
        // Each bad setting adds one message. They appear in the fixed order below, not the order
        // in which they were set.
        Assert.False(Configuration.ValidateConfiguration(out errors));
        Assert.Equal(new[]
        {
            "The Adhoc.SystemEmail setting is not a valid email address.",
            "The Adhoc.Expirydays setting cannot be less than -1.",
            "The Adhoc.TempUserNameLength setting cannot be less than 10.",
            "The MailContent.ImageLogoFileName setting cannot be null or empty when MailContent.RemoveImageLogoAttachment is false.",
            "The SMTP.SendUserName setting cannot be null or empty. when SMTP.AuthenticateMethod is NTLMChallenge",
            "The SMTP.SendPassword setting cannot be null or empty. when SMTP.AuthenticateMethod is NTLMChallenge",
            "The SMTP.Domain setting cannot be null or empty. when SMTP.AuthenticateMethod is NTLMChallenge",
            "EFT Site 'NoSuchSite' doesn't exist in EFT Server.",
        }, errors);

        // ConfigureEngine restores valid settings. A wrong admin username then gives a single
        // error that names it, and Use restores the environment.
        TestEnvironment.ConfigureEngine(m_smtp.Configuration.Port);
        Configuration.EFTServerRemoteAdministration.AdminUsername = "intruder";
        Assert.False(Configuration.ValidateConfiguration(out errors));
        Assert.Contains("intruder", errors.Single());
        TestEnvironment.Use();

        string mask;
        // A mask needs 11 characters. 'x' or 'X' gives 1, '-' gives 0 and '1' or '0' pass through,
        // so "x-X--------" becomes 10100000000. A short mask or another digit such as '2' fails.
        Assert.True(Configuration.TryParsePermissionMask("x-X--------", out mask));
        Assert.Equal("10100000000", mask);
        Assert.False(Configuration.TryParsePermissionMask("x-X", out mask));
        Assert.True(Configuration.TryParsePermissionMask("x-X-----1-0", out mask));
        Assert.Equal("10100000100", mask);
        Assert.False(Configuration.TryParsePermissionMask("x-X-----2--", out mask));
    }

    [Fact]
    public void TrialCountsTransactionsInItsDataFileUntilTenAreUsed()
    {
        // The saved count of 9 is reloaded from the data file, leaving 1 of the trial's
        // transactions.
        Registration.CurrentTransactions = 9;
        Registration.SaveState();
        Registration.CurrentTransactions = 0;
        Registration.Initiate();
        Assert.Equal(1, Registration.RemainingTransactions);
        Assert.False(Registration.IsVersionExpired());
        // Using the last transaction expires the trial. The reload below shows the new count was
        // saved.
        Registration.DecreaseTotalTransaction(true);
        Assert.True(Registration.IsVersionExpired());
        Registration.CurrentTransactions = 0;
        Registration.Initiate();
        Assert.Equal(0, Registration.RemainingTransactions);

        // The data file holds the Encode64 count. A value of 99 is clamped to MAXTRANS, and text
        // that isn't a number resets the count to 0 as a trial.
        File.WriteAllText(Registration.DataFile, GlobalFunction.Encode64("99"));
        Registration.Initiate();
        Assert.Equal(Registration.MAXTRANS, Registration.CurrentTransactions);
        File.WriteAllText(Registration.DataFile, GlobalFunction.Encode64("garbage"));
        Registration.Initiate();
        Assert.Equal(0, Registration.CurrentTransactions);
        Assert.Equal(Registration.RegType.REG_TRIAL, Registration.RegistrationType);
    }

    [Fact]
    public void FileInfoAndHelpersParseTheirFormats()
    {
        // The fields are name, size and last-modified time in milliseconds since 1970 UTC;
        // 1353105518547 gives 2012-11-16 22:38:38.547 UTC.
        var file = new EFTFileInfo("sample.txt?251001?1353105518547");
        Assert.Equal("sample.txt", file.Filename);
        Assert.Equal(251001, file.Size);
        Assert.Equal(new DateTime(2012, 11, 16, 22, 38, 38, 547, DateTimeKind.Utc), file.LastModify.ToUniversalTime());
        // A size that isn't a number gives -1, and a plain name with no "?" gives size 0.
        Assert.Equal(-1, new EFTFileInfo("x?big?0").Size);
        Assert.Equal(0, new EFTFileInfo("plain.txt").Size);

        // The value after a marker is replaced or read back; a missing marker reads as an empty
        // string.
        Assert.Equal("(STATE=1)Bob", GlobalFunction.InsertValueToFullName("(STATE=0)Bob", "(STATE=", "1"));
        Assert.Equal("2", GlobalFunction.ExtractValueFromFullName("Bob(STATE=2)(URL=x)", "(STATE="));
        Assert.Equal("", GlobalFunction.ExtractValueFromFullName("Bob", "(STATE="));
        // Surrounding spaces are accepted, while a domain without a dot is not.
        Assert.True(GlobalFunction.IsEmail(" a.b@example.com "));
        Assert.False(GlobalFunction.IsEmail("a@b"));
        Assert.True(GlobalFunction.IsURL("https://sat.example.com:8080/path"));
        Assert.False(GlobalFunction.IsURL("not a url"));
        Assert.Equal("secret", GlobalFunction.Decode64(GlobalFunction.Encode64("secret")));
        // Non-ASCII text survives the Encode64/Decode64 round trip.
        Assert.Equal("Zoë Müller", GlobalFunction.Decode64(GlobalFunction.Encode64("Zoë Müller")));
        string decoded;
        Assert.True(GlobalFunction.TryDecode64(Convert.ToBase64String(Encoding.UTF8.GetBytes("pässword")), out decoded));
        Assert.Equal("pässword", decoded);
        // TryDecode64 rejects a length that is not a multiple of four and a character outside
        // Base64.
        Assert.False(GlobalFunction.TryDecode64("abc", out decoded));
        Assert.False(GlobalFunction.TryDecode64("ab!d", out decoded));
        // FillData keys are regex patterns matched without regard to case, so %name% is filled
        // too. "$" in a value is kept literally, so "a$0$$b" comes back unchanged.
        Assert.Equal("Hi Bob, Bob", GlobalFunction.FillData("Hi %name%, %NAME%", new System.Collections.Hashtable { { @"\%NAME\%", "Bob" } }));
        Assert.Equal("Pw a$0$$b", GlobalFunction.FillData("Pw %PASSWORD%", new System.Collections.Hashtable { { @"\%PASSWORD\%", "a$0$$b" } }));
    }

    [Fact]
    public void PasswordsHoldEachCharacterClassMinimum()
    {
        // With length 4 and a minimum of one in each of four classes, every password holds exactly
        // one of each.
        for (int i = 0; i < 20; i++)
            Assert.Matches("^(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*[^A-Za-z0-9]).{4}$", GlobalFunction.rndPasswd(4, 1, 1, 1, 1, true));
        // All minimums at zero throw ArgumentException. Running in a task with a 5-second wait
        // turns a hang into a failed assertion.
        Task<string> none = Task.Run(() => GlobalFunction.rndPasswd(8, 0, 0, 0, 0, true));
        Assert.True(((IAsyncResult)none).AsyncWaitHandle.WaitOne(5000));
        Assert.IsType<ArgumentException>(none.Exception.InnerException);

        // The older generator: an upper-case letter, then letters with some digits.
        var older = new List<string>();
        for (int i = 0; i < 30; i++, Thread.Sleep(2))
#pragma warning disable 612
            older.Add(GlobalFunction.rndPasswd(12, false));
#pragma warning restore 612
        // Every older password is a capital letter followed by 11 capitals or digits, and at least
        // one has a letter after the first character.
        Assert.All(older, p => Assert.Matches("^[A-Z][A-Z0-9]{11}$", p));
        Assert.Contains(older, p => p.Substring(1).Any(char.IsLetter));
    }

    [Fact]
    public void CacheTakesConcurrentRequests()
    {
        string prefix = TestEnvironment.Unique("k");
        // 4000 parallel iterations each add a one-minute item and set a zero-duration item. The
        // zero-duration item reads back as null at once, since it is already expired.
        Parallel.For(0, 4000, i =>
        {
            Cache.Current.Add(prefix + i, new CacheItem(TimeSpan.FromMinutes(1), i));
            Cache.Current[prefix + "x" + i] = new CacheItem(TimeSpan.Zero, i);
            Assert.Null(Cache.Current[prefix + "x" + i]);
        });
        // Each one-minute key added in parallel must still be there for Remove to return true.
        for (int i = 0; i < 4000; i++)
            Assert.True(Cache.Current.Remove(prefix + i));
    }
}
