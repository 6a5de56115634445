/*
 * Builds notification mail bodies and sends them through SMTP. A caller fills MailValues with
 * placeholder-to-value pairs and may set ImageLogoFile. GetMailContentFromTemplate then reads a
 * template file and substitutes the values with GlobalFunction.FillData, falling back to a
 * built-in body from GetDefaultMailContent when the file cannot be used. SendMessage turns a body
 * into one HTML or plain-text view according to EmailTemplateFormat, embeds the logo, applies the
 * configured SMTP credentials and sends; SendMessageAsync runs that same send later on a
 * thread-pool thread. Both public fields are read at call time, so they must be set before the
 * methods that use them run.
 */
using System;
using System.Diagnostics;
using System.Net.Mail;
using System.IO;
using System.Net;
using System.Net.Mime;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTAdhoc.Services
{
    public class MailHelper
    {
        /// <summary>
        /// Maps placeholder keys such as %USERNAME% to replacement values. FillData treats each key
        /// as a case-insensitive regex, and a null table makes template filling throw.
        /// </summary>
        public System.Collections.Hashtable MailValues;
        /// <summary>
        /// Image embedded in HTML mail as a linked resource with content ID "Logo"; when it is null
        /// or names a missing file, the message is sent without it.
        /// </summary>
        public FileInfo ImageLogoFile;

        /// <summary>
        /// The line break depends on EmailTemplateFormat (&lt;BR&gt; for HTML, \n otherwise) and
        /// the wording depends on type; a type other than the four handled returns an empty string.
        /// The %...% tokens are left in place for FillData. The %IMAGE_LOGO% line appears only when
        /// the logo attachment is not removed, the same setting SendMessage checks before linking
        /// the logo.
        /// </summary>
        public string GetDefaultMailContent(EmailNotificationTemplateTypes type)
        {
            string sReplace = "";
            
            if (Configuration.MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
            {
                if (type == EmailNotificationTemplateTypes.UsernamePasswordTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    { 
                        sReplace += "%IMAGE_LOGO% <BR>";
                        sReplace += " <BR>";
                    }

                    sReplace += "%NOTES% <BR>";
                    sReplace += " <BR>";
                    sReplace += "Your credentials: <BR>";
                    sReplace += " <BR>";
                    sReplace += "Username: %USERNAME%<BR>";
                    sReplace += "Password: %PASSWORD%<BR>";
                    sReplace += "<BR>";
                    sReplace += "Download URL: <BR>";
                    sReplace += "%URL% <BR>";
                    sReplace += "<BR>";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days.<BR>";
                    sReplace += "<BR>";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system. <BR>";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }

                if (type == EmailNotificationTemplateTypes.UsernameMessageTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace += "%IMAGE_LOGO%  <BR>";
                        sReplace += " <BR>";
                    }
                    sReplace += "%NOTES% <BR>";
                    sReplace += " <BR>";
                    sReplace += "Your password will be sent in a separate email to protect your account privacy. <BR>";
                    sReplace += " <BR>";
                    sReplace += "Username: %USERNAME%<BR>";
                    sReplace += " <BR>";
                    sReplace += "Download URL:  <BR>";
                    sReplace += "%URL%  <BR>";
                    sReplace += " <BR>";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days. <BR>";
                    sReplace += " <BR>";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system.  <BR>";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }

                if (type == EmailNotificationTemplateTypes.PasswordMessageTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace += "%IMAGE_LOGO% <BR>";
                        sReplace += " <BR>";
                    }
                    sReplace += "%NOTES% <BR>";
                    sReplace += "Your username will be sent in a separate email to protect your account privacy. <BR>";
                    sReplace += "Password: %PASSWORD%<BR>";
                    sReplace += " <BR>";
                    sReplace += "Download URL: <BR>";
                    sReplace += "%URL%  <BR>";
                    sReplace += " <BR>";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days. <BR>";
                    sReplace += " <BR>";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system.  <BR>";
                    sReplace += " <BR>";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }
                // Unlike the plain-text variant, the HTML single-click body shows %URL% as the
                // link text while the anchor points at %SINGLE_CLICK_URL%.
                if (type == EmailNotificationTemplateTypes.SingleClickAuthMessageTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace += "%IMAGE_LOGO% <BR>";
                        sReplace += " <BR>";
                    }
                    sReplace += " %NOTES% <BR>";
                    sReplace += " <BR>";
                    sReplace += "Your Crendentials: <BR>";
                    sReplace += "Username: %USERNAME%<BR>";
                    sReplace += "Password: %PASSWORD%<BR>";
                    sReplace += " <BR>";
                    sReplace += "Download URL:  <BR>";
                    sReplace += "%URL%  <BR>";
                    sReplace += "Single-Click URL:  <BR>";
                    sReplace += "<a href='%SINGLE_CLICK_URL%'>%URL%</a> <BR/>";
                    sReplace += " <BR>";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days. <BR>";
                    sReplace += " <BR>";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system.  <BR>";
                    sReplace += " <BR>";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }
            }
            else
            {
                if (type == EmailNotificationTemplateTypes.UsernamePasswordTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace += "%IMAGE_LOGO% \n";
                        sReplace += " \n";
                    }
                    sReplace += "%NOTES% \n";
                    sReplace += " \n";
                    sReplace += "Your credentials: \n";
                    sReplace += " \n";
                    sReplace += "Username: %USERNAME%\n";
                    sReplace += "Password: %PASSWORD%\n";
                    sReplace += "\n";
                    sReplace += "Download URL: \n";
                    sReplace += "%URL% \n";
                    sReplace += "\n";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days.\n";
                    sReplace += "\n";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system. \n";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }

                if (type == EmailNotificationTemplateTypes.UsernameMessageTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace += "%IMAGE_LOGO%  \n";
                        sReplace += " \n";
                    }

                    sReplace += "%NOTES% \n";
                    sReplace += " \n";
                    sReplace += "Your password will be sent in a separate email to protect your account privacy. \n";
                    sReplace += " \n";
                    sReplace += "Username: %USERNAME%\n";
                    sReplace += " \n";
                    sReplace += "Download URL:  \n";
                    sReplace += "%URL%  \n";
                    sReplace += " \n";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days. \n";
                    sReplace += " \n";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system.  \n";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }

                if (type == EmailNotificationTemplateTypes.PasswordMessageTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace +="%IMAGE_LOGO% \n";
                        sReplace +=" \n";
                    }
                    sReplace += "%NOTES% \n";
                    sReplace += "Your username will be sent in a separate email to protect your account privacy. \n";
                    sReplace += "Password: %PASSWORD%\n";
                    sReplace += " \n";
                    sReplace += "Download URL: \n";
                    sReplace += "%URL%  \n";
                    sReplace += " \n";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days. \n";
                    sReplace += " \n";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system.  \n";
                    sReplace += " \n";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }

                if (type == EmailNotificationTemplateTypes.SingleClickAuthMessageTemplate)
                {
                    if (!Configuration.MailContent.RemoveImageLogoAttachment)
                    {
                        sReplace += "%IMAGE_LOGO% \n";
                        sReplace += " \n";
                    }
                    sReplace += " %NOTES% \n";
                    sReplace += " \n";
                    sReplace += "Your Crendentials: \n";
                    sReplace += "Username: %USERNAME%\n";
                    sReplace += "Password: %PASSWORD%\n";
                    sReplace += " \n";
                    sReplace += "Download URL:  \n";
                    sReplace += "%URL%  \n";
                    sReplace += "Single-Click URL:  \n";
                    sReplace += "%SINGLE_CLICK_URL% \n";
                    sReplace += " \n";
                    sReplace += "The login above will expire in %EXPIRY_DAYS% days. \n";
                    sReplace += " \n";
                    sReplace += "This message was sent using CaldaVel® Secure Ad Hoc Transfer system.  \n";
                    sReplace += " \n";
                    sReplace += "ServerTime: %SERVER_TIME%";
                }     
            }
            return sReplace;
        }

        /// <summary>
        /// A readable file is filled from MailValues directly. Otherwise the failure is traced,
        /// with a read error taking priority over not-found, and nothing is traced for an empty
        /// name. The name is then compared with the configured HTML and plain-text names of each
        /// template to pick a default body, whose format follows EmailTemplateFormat, not which of
        /// the two names matched. A name matching none of them yields an empty string.
        /// </summary>
        public string GetMailContentFromTemplate(string sTemplateFileName)
        {
            string sReplace = "";
            string Error = "";
            // File.Exists short-circuits the read, so a missing file leaves Error empty and is
            // reported as not found.
            if (File.Exists(sTemplateFileName) && GlobalFunction.TryReadFileContents(sTemplateFileName, ref sReplace, ref Error))
                sReplace = GlobalFunction.FillData(sReplace, MailValues);
            else
            {
                if (Error != "")
                    Trace.TraceInformation(string.Format("Reading Error in the File {0}, ErrorMessage: {1} ", sTemplateFileName, Error), LogLevelTypes.Error);
                else if(!String.IsNullOrEmpty(sTemplateFileName))
                    Trace.TraceInformation(string.Format("File {0} not found, The system will use the default email Templates", sTemplateFileName), LogLevelTypes.Error);
                
                // These are independent ifs, so if two configured names are equal, the later match
                // wins.
                if (sTemplateFileName == Configuration.MailContent.UsernameMessageTemplate || sTemplateFileName == Configuration.MailContent.UsernameMessageTemplateTextPlain)
                    sReplace = GetDefaultMailContent(EmailNotificationTemplateTypes.UsernameMessageTemplate);
                if (sTemplateFileName == Configuration.MailContent.PasswordMessageTemplate || sTemplateFileName == Configuration.MailContent.PasswordMessageTemplateTextPlain)
                    sReplace = GetDefaultMailContent(EmailNotificationTemplateTypes.PasswordMessageTemplate);
                if (sTemplateFileName == Configuration.MailContent.UsernamePasswordTemplate || sTemplateFileName == Configuration.MailContent.UsernamePasswordTemplateTextPlain)
                    sReplace = GetDefaultMailContent(EmailNotificationTemplateTypes.UsernamePasswordTemplate);
                if (sTemplateFileName == Configuration.MailContent.SingleClickAuthMessageTemplate || sTemplateFileName == Configuration.MailContent.SingleClickAuthMessageTemplateTextPlain)
                    sReplace = GetDefaultMailContent(EmailNotificationTemplateTypes.SingleClickAuthMessageTemplate);
                   
                sReplace = GlobalFunction.FillData(sReplace, MailValues);
            }
            return sReplace;
        }

        /// <summary>
        /// Returns at once. The arguments travel to the worker as one string array because a
        /// WaitCallback takes a single object, and the two flags round-trip through ToString and
        /// bool.Parse.
        /// </summary>
        public void SendMessageAsync(string p_From, string p_to, string p_cc, string p_bcc, string p_subject,
                 string p_message, bool p_SendmeCopy, bool SavetoDisk)
        {
            string[] strVal = { p_From, p_to, p_cc, p_bcc, p_subject, p_message,p_SendmeCopy.ToString(),SavetoDisk.ToString()};
            System.Threading.WaitCallback SendMail = new System.Threading.WaitCallback(SendMailBW_DoWork);
            System.Threading.ThreadPool.QueueUserWorkItem(SendMail, strVal);
        }

        /// <summary>
        /// Waits PasswordEmailOffset seconds before sending, so an offset of 30 holds this pool
        /// thread for 30 seconds. Every exception is caught and logged, because an unhandled
        /// exception on a pool thread would end the process and the original caller has already
        /// returned.
        /// </summary>
        private void SendMailBW_DoWork(object arg)
        {
            string[] v = (string[])arg;
            System.Threading.Thread.Sleep(Configuration.Adhoc.PasswordEmailOffset * 1000);
            try
            {
                SendMessage(v[0], v[1], v[2], v[3], v[4], v[5],bool.Parse(v[6]),bool.Parse(v[7]));
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(string.Format("   Failed to send the delayed Message, Error: {0}", ex.Message), LogLevelTypes.Error);
            }
        
        }
        /// <summary>Sends an email with custom sender and receiver.</summary>
        /// <param name="p_From">The e-mail address of the sender.</param>
        /// <param name="p_to">The e-mail addresses of the recipients.</param>
        /// <param name="p_cc">The e-mail addresses of the carbon copy-recipients.</param>
        /// <param name="p_subject">The subject of the message.</param>
        /// <param name="p_message">The body of the message.</param>
        /// <param name="p_SendmeCopy">If true sends a copy of the email to the sender</param>
        public void SendMessage(string p_From, string p_to, string p_cc, string p_bcc, string p_subject,
                 object p_message, bool p_SendmeCopy, bool SavetoDisk)
        {
            // p_message goes through Convert.ToString, so a null body becomes empty. p_to, p_cc
            // and p_bcc must not be null because each is split directly, though empty strings are
            // fine. Only SmtpException is wrapped, into an ApplicationException carrying the SMTP
            // status code; other failures, such as a malformed address or a password that is not
            // Base64, propagate unchanged. The closing END trace runs only after a successful
            // send.
            SmtpClient SMTP;
            SMTP = new SmtpClient(Configuration.SMTP.Server, Configuration.SMTP.Port);
            MailMessage mailMessage = new MailMessage();
            try
            {
                Trace.TraceInformation("START -> Send Message", LogLevelTypes.Events);
                GlobalFunction.Log(@"START -> Send Message", LogLevelTypes.Events);
                AlternateView altView;
                string contentID = "Logo";
                if (Configuration.MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                {
                    // The UTF-8 charset is set explicitly so that non-ASCII text, such as the ® in
                    // the default bodies, is encoded correctly.
                    altView = AlternateView.CreateAlternateViewFromString(Convert.ToString(p_message), new System.Net.Mime.ContentType("text/html; charset=utf-8"));
                    // The logo is linked only for HTML mail, and only when the attachment is not
                    // removed, a file is set and that file exists; a missing file is traced and
                    // the message goes out without the logo.
                    if (!Configuration.MailContent.RemoveImageLogoAttachment && ImageLogoFile != null)
                    {
                        if (!ImageLogoFile.Exists)
                            Trace.TraceInformation(string.Format("{0} file not found. ", ImageLogoFile.FullName), LogLevelTypes.Error);
                        else
                        {
                            LinkedResource inline = new LinkedResource(ImageLogoFile.FullName);
                            // HTML that refers to cid:Logo resolves to this resource, so the image
                            // shows inline instead of as a separate attachment.
                            inline.ContentId = contentID;
                            inline.ContentType.Name = "Logo";
                            altView.LinkedResources.Add(inline);
                        }
                    }
                }
                else
                {
                    altView = AlternateView.CreateAlternateViewFromString(Convert.ToString(p_message), new System.Net.Mime.ContentType("text/plain; charset=utf-8"));
                }

                // Verbose logging records the addresses and flags but only the body's length, so
                // the body text itself is never written to the log file.
                GlobalFunction.Log(string.Format("FROM        : [{0}] ", p_From), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("TO          : [{0}] ", p_to), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("CC          : [{0}] ", p_cc), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("BCC         : [{0}] ", p_bcc), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("SUBJECT     : [{0}] ", p_subject), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("MESSAGE     : [{0} characters] ", Convert.ToString(p_message).Length), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("SENDMECOPY  : [{0}] ", p_SendmeCopy), LogLevelTypes.Verbose);
                GlobalFunction.Log(string.Format("SAVETODISK  : [{0}] ", SavetoDisk), LogLevelTypes.Verbose);

                mailMessage.AlternateViews.Add(altView);
                // Mono leaves out a view's linked resources (the logo) when the message has no Body.
                if (altView.LinkedResources.Count > 0)
                    mailMessage.Body = "";

                // PreAuthenticate uses the process's default credentials. BasicDigest and
                // NTLMChallenge use the configured user name and a password stored Base64-encoded,
                // which Decode64 turns back into text, and NTLMChallenge also passes the domain.
                // Any other method sends without credentials.
                if (Configuration.SMTP.AuthenticateMethod == SMTPAuthenticateTypes.PreAuthenticate)
                    SMTP.UseDefaultCredentials = true;
                else if (Configuration.SMTP.AuthenticateMethod == SMTPAuthenticateTypes.BasicDigest)
                    SMTP.Credentials = new NetworkCredential(Configuration.SMTP.SendUserName, GlobalFunction.Decode64(Configuration.SMTP.SendPassword));
                
                else if (Configuration.SMTP.AuthenticateMethod == SMTPAuthenticateTypes.NTLMChallenge)
                    SMTP.Credentials = new NetworkCredential(Configuration.SMTP.SendUserName, GlobalFunction.Decode64(Configuration.SMTP.SendPassword), Configuration.SMTP.Domain);

                mailMessage.From = new MailAddress(p_From.Trim());

                //To
                string[] tos = p_to.Split(';', ',');
                // Entries are split on both ; and , then trimmed, and empty pieces are skipped, so
                // a list such as "one; ,two" adds two recipients. An entry MailAddressCollection
                // cannot parse throws FormatException. Cc and Bcc below follow the same rule.
                foreach (string to in tos)
                {
                    if (!String.IsNullOrEmpty(to.Trim()))
                        mailMessage.To.Add(to.Trim());
                }

                //Cc
                string[] ccs = p_cc.Split(';', ',');
                foreach (string cc in ccs)
                {
                    if (!String.IsNullOrEmpty(cc.Trim()))
                        mailMessage.CC.Add(cc.Trim());
                }

                //Bcc
                string[] bccs = p_bcc.Split(';', ',');
                foreach (string bcc in bccs)
                {
                    if (!String.IsNullOrEmpty(bcc.Trim()))
                        mailMessage.Bcc.Add(bcc.Trim());
                }

                if (!string.IsNullOrEmpty(p_subject))
                    mailMessage.Subject = p_subject.Trim();

                // The sender is added as a blind copy, so the sender's address stays hidden from
                // the other recipients.
                if (p_SendmeCopy)
                    mailMessage.Bcc.Add(p_From.Trim());

                if (Configuration.MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                    mailMessage.IsBodyHtml = true;
                else
                    mailMessage.IsBodyHtml = false;

                // The final recipient lists go to the log file at Verbose and also to the trace
                // listeners.
                GlobalFunction.Log(string.Format("   Sending Email to: '{0}', Cc:'{1}', Bcc:'{2}'", mailMessage.To.ToString(), mailMessage.CC.ToString(), mailMessage.Bcc.ToString()),LogLevelTypes.Verbose);
                Trace.TraceInformation(string.Format("   Sending Email to: '{0}', Cc:'{1}', Bcc:'{2}'", mailMessage.To.ToString(), mailMessage.CC.ToString(), mailMessage.Bcc.ToString()),LogLevelTypes.Info);

                
                SMTP.Send(mailMessage);

                Trace.TraceInformation(string.Format("   Email sent successfully."), LogLevelTypes.Events);
            }
            catch (SmtpException errsmtp)
            {
                // The original SmtpException is kept as the inner exception, and its status code
                // is put in the outer message.
                Trace.TraceInformation(string.Format("   Failed to send Message \n\n\nError: {0} \n\n\n StackTrace: {1}", errsmtp.Message, errsmtp.StackTrace), LogLevelTypes.Error);
                throw new ApplicationException(String.Format("An Internal error has occurred. Error Code 10020. SMTP Status Code: {0}", errsmtp.StatusCode), errsmtp);
            }
            finally
            {
                // Mono's MailMessage.Dispose leaves its views, and the logo file they hold, open.
                foreach (AlternateView view in mailMessage.AlternateViews)
                    view.Dispose();
                // Runs on every path, including after the rethrow, so the message and the SMTP
                // client are released even when sending fails.
                mailMessage.Dispose();
                SMTP.Dispose();
            }
            Trace.TraceInformation(@"END-> Send Message", LogLevelTypes.Events);
        }
    }
}
