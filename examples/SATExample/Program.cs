/*
 * Every setting goes into the static Configuration and Registration members before
 * ValidateConfiguration checks them, and the later calls take only the message fields, user name,
 * password and file list. The run stops at the first failed gate: missing arguments return 2,
 * while configuration errors, an expired trial or a validation status other than Ok return 1.
 * After those gates the order is fixed: the account is created, its home folder is looked up and
 * filled, and only then is it finalized, logged and mailed. The account is read back from EFT at
 * the end, so the output shows what the server holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTAdhoc.Services;
using CaldaVel.EFTServices;

// Does what the SAT send page would: checks the message, creates the temporary EFT account, puts the files in
// its home folder, finalizes it, records the transaction in ARM and mails the notifications.
// Usage: SATExample.exe <to> <from> <subject> <body> <smtp port> <file> [<file> ...]
// EFT Server is the stand-in defined by stubs/SFTPCOMINTERFACELib/eftserver.xml (or EFT_SERVER_DEFINITION).
static class Program
{
    static int Main(string[] args)
    {
        // Six arguments is the minimum: four message fields, the SMTP port and at least one file.
        if (args.Length < 6)
        {
            Console.Error.WriteLine("usage: SATExample.exe <to> <from> <subject> <body> <smtp port> <file> [<file> ...]");
            return 2;
        }
        // GetFullPath resolves this against the current directory, so the logs, templates and
        // registration data file go under run/sat-example of wherever the program is started.
        string work = Path.GetFullPath("run/sat-example");
        // A value already set in the environment is kept; otherwise the variable points five
        // directories above the executable's folder.
        if (Environment.GetEnvironmentVariable("EFT_SERVER_DEFINITION") == null)
            Environment.SetEnvironmentVariable("EFT_SERVER_DEFINITION", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SFTPCOMINTERFACELib/eftserver.xml"));

        Configuration.EFTServerRemoteAdministration.Server = "127.0.0.1";
        Configuration.EFTServerRemoteAdministration.Port = 1100;
        Configuration.EFTServerRemoteAdministration.AdminUsername = "admin";
        // The password is stored after encoding with GlobalFunction.Encode64, not as given.
        Configuration.EFTServerRemoteAdministration.AdminPassword = GlobalFunction.Encode64("admin");
        Configuration.EFTServerRemoteAdministration.UseImpersonation = true;
        Configuration.Adhoc.SiteName = "MySite";
        Configuration.Adhoc.SettingsLevel = "SAT";
        Configuration.Adhoc.FileServerHostURL = "http://127.0.0.1/";
        Configuration.Adhoc.SystemEmail = "sat@example.com";
        Configuration.Adhoc.AdminsitratorEmail = "admin@example.com";
        Configuration.Adhoc.Expirydays = 7;
        Configuration.Adhoc.TempUserNameLength = 12;
        Configuration.Adhoc.EmailBehavior = EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient;
        Configuration.Adhoc.DefaultPermissionMask = "01000100100";
        Configuration.Adhoc.UploadPermissionMask = "10100100100";
        Configuration.Adhoc.UseLogFiles = true;
        Configuration.Adhoc.LogLevel = LogLevelTypes.Info;
        Configuration.Adhoc.LogPath = Path.Combine(work, "log");
        Configuration.MailContent.EmailTemplateFormat = EmailTemplateTypes.PlainText;
        Configuration.MailContent.RemoveImageLogoAttachment = true;
        Configuration.MailContent.ImageLogoFileName = "logo.gif";
        Configuration.MailContent.URLPattern = "http://127.0.0.1/";
        Configuration.MailContent.UsernamePasswordTemplateTextPlain = Path.Combine(work, "Templates", "UsernamePasswordTemplate.txt");
        Configuration.SMTP.Server = "127.0.0.1";
        // A port that is not an integer makes int.Parse throw here, before any account is created.
        Configuration.SMTP.Port = int.Parse(args[4]);
        Configuration.SMTP.AuthenticateMethod = SMTPAuthenticateTypes.Anonymous;
        Registration.DataFile = Path.Combine(work, "temp", "data.dll");

        List<string> errors;
        // Every error found is printed, and the run ends before any server work is done.
        if (!Configuration.ValidateConfiguration(out errors))
        {
            errors.ForEach(e => Console.WriteLine("Configuration error: " + e));
            return 1;
        }
        // Registration is initiated only after the configuration passes, and it must be initiated
        // before the expiry check reads it.
        Registration.Initiate();
        if (Registration.IsVersionExpired())
        {
            Console.WriteLine("The trial version has expired: no transactions remain.");
            return 1;
        }

        string to = args[0], from = args[1], subject = args[2], body = args[3];
        // Every argument from index 5 on is a file, so seven arguments send two files.
        string[] files = args.Skip(5).ToArray();
        var status = EFTAdhoc.validate(to, from, "", "", subject, body, false, false, files);
        Console.WriteLine("Validation: " + status);
        // Any status other than Ok ends the run, so an invalid message creates no account.
        if (status != EFTAdhoc.EFTAdhocValidationStatus.Ok) return 1;

        string user = EFTAdhoc.GenerateTemporaryAccount();
        string password = EFTAdhoc.GeneratePassword(user);
        EFTAdhoc.createTemporaryUser(user, password);
        var site = new Site(Configuration.Adhoc.SiteName);
        // The home folder is looked up only after createTemporaryUser, because it is the new
        // user's folder.
        string home = site.GetHomeFolder(user);
        var sent = new List<EFTFileInfo>();
        foreach (string file in files)
        {
            var info = new FileInfo(file);
            // Same-named files are overwritten, and only the file name is kept, so two inputs with
            // the same name from different folders leave only the later one.
            File.Copy(file, Path.Combine(site.GetPhysicalPath(home), info.Name), true);
            // Each copied file is recorded with its name, size and last write time, and this list
            // is passed to both the ARM record and the notifications.
            sent.Add(new EFTFileInfo(info.Name, info.Length, info.LastWriteTime));
        }
        EFTAdhoc.finalizeTemporaryUserInformation(user, "", "SAT transfer", "", "", to, "", "", "", "", false);
        // The ARM result is only reported; a false result does not stop the mail or the state
        // save.
        bool logged = EFTAdhoc.logTransactionToDatabase("127.0.0.1", user, password, Configuration.Adhoc.Expirydays, from, to, "", "", subject, body, sent);
        EFTAdhoc.sendEmailNotifications(user, password, to, from, "", "", subject, body, false, false, sent);
        Registration.SaveState();

        // The account is read back from EFT so the output shows the server's values, not the ones
        // passed in.
        User account = UserHelper.GetDetail(Configuration.Adhoc.SiteName, user);
        Console.WriteLine("Account: {0} / {1}", user, password);
        Console.WriteLine("EFT user: home {0}, expires {1}, e-mail {2}, full name {3}", account.HomeFolder, account.ExpirationDate, account.Email, account.FullName);
        // This lists everything in the home folder, including files that were there before this
        // run.
        Console.WriteLine("Files in the home folder: " + string.Join(", ", Directory.GetFiles(site.GetPhysicalPath(home)).Select(Path.GetFileName)));
        Console.WriteLine("ARM: {0}; notifications sent; trial transactions left: {1}", logged ? "recorded" : "not recorded", Registration.RemainingTransactions);
        return 0;
    }
}
