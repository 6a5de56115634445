/*
 * Runs the ad-hoc transfer workflow against an EFT site. It validates sender and recipient fields,
 * creates a temporary account, grants it upload rights, completes the account with contact details
 * and permissions, mails out its credentials and records the transaction for auditing. An
 * account's progress is kept as a "(STATE=n)" marker inside the user's FullName.
 * createTemporaryUser writes 0, finalizeTemporaryUserInformation requires and writes 1, and
 * sendEmailNotifications requires 1 and writes 2. ValidateAccountState accepts only a step of
 * exactly one, so callers must run these three in that order. A second group of helpers maps typed
 * names and addresses to each other using a cached list of users read from configured sites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CaldaVel.EFTAdhoc.Common;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Web.Security;
using System.Collections;
using System.Configuration;
using System.Security.Principal;

using CaldaVel.EFTAdhoc.ActiveDirectory;
using static CaldaVel.EFTAdhoc.Common.Configuration;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// All members are static and the class declares no fields; the state it shares lives in the
    /// Adhoc and MailContent settings, in the EFT server objects, and in the cache entry keyed
    /// "EFTUsers".
    /// </summary>
    public static class EFTAdhoc
    {
        #region enums

        /// <summary>
        /// Result codes for the compose form; validate returns the first failing check as one of
        /// these, so a call reports at most one problem.
        /// </summary>
        public enum EFTAdhocValidationStatus
        {
            Ok = 0,
            Error_FromIsEmpty = 1,
            Error_ToIsEmpty = 2,
            Error_FilesNull = 3,
            Error_ImageLogoPathEmpty = 4,
            Error_FromIsInvalid = 5,
            Error_ToIsInvalid = 6,
            Error_CcIsInvalid = 7,
            Error_BccIsInvalid = 8,
            /// <summary>
            /// validate checks From for format only, so it does not return this code; the remaining
            /// three domain codes come from the To, Cc and Bcc checks.
            /// </summary>
            Error_FromContainsRestrictedDomains = 9,
            Error_ToContainsRestrictedDomains = 10,
            Error_CcContainsRestrictedDomains = 11,
            Error_BccContainsRestrictedDomains = 12,
            Error_NotEnoughSpaceonTemp = 13,
            Error_NotEnoughSpaceonFileServer = 14,
        }

       #endregion

        /// <summary>
        /// Returns the configured file server host URL as is, with no lookup against the server.
        /// </summary>
        public static String GetEFTHost()
        {
            return Adhoc.FileServerHostURL;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: empty To, empty From, missing
        /// files, then format and domain checks for To, format for From, then format and domain for
        /// Cc and Bcc. For example, with both To and From empty the result is Error_ToIsEmpty. Cc
        /// and Bcc may be empty, because both address helpers return true for null or empty input.
        /// Subject, Body and SendMeCopy do not affect the result.
        /// </summary>
        public static EFTAdhocValidationStatus validate(string To, string From, string Cc, string Bcc, string Subject, string Body, bool AllowUploads, bool SendMeCopy, String[] arTemporaryUploadedFiles)
        {
            if (string.IsNullOrEmpty(To))
            {
                return EFTAdhocValidationStatus.Error_ToIsEmpty;
            }




            if (string.IsNullOrEmpty(From))
            {
                return EFTAdhocValidationStatus.Error_FromIsEmpty;
            }


            // Missing files count as an error only when uploads are not allowed, so a request that
            // lets the recipient upload may carry no files at all.
            if (arTemporaryUploadedFiles == null || arTemporaryUploadedFiles.Length == 0)
            {
                if (!AllowUploads)
                {
                    return EFTAdhocValidationStatus.Error_FilesNull;
                }
            }





            // To may list several addresses separated by commas or semicolons, and every one of
            // them must pass for the field to pass.
            if (!isValidEmailAddress(To))
            {
                return EFTAdhocValidationStatus.Error_ToIsInvalid;
            }

            // This check can only fail when Adhoc.EnableEmailFiltering is on; isValidEmailDomain
            // returns true otherwise.
            if (!isValidEmailDomain(To))
            {
                return EFTAdhocValidationStatus.Error_ToContainsRestrictedDomains;
            }



            // From is checked for address format only; its domain is not run through the white or
            // black list here.
            if (!isValidEmailAddress(From))
            {
                return EFTAdhocValidationStatus.Error_FromIsInvalid;
            }



            // An empty Cc passes both checks, so Cc can be left blank.
            if (!isValidEmailAddress(Cc))
            {
                return EFTAdhocValidationStatus.Error_CcIsInvalid;
            }

            if (!isValidEmailDomain(Cc))
            {
                return EFTAdhocValidationStatus.Error_CcContainsRestrictedDomains;
            }


            // As with Cc, an empty Bcc passes both the format and the domain check.
            if (!isValidEmailAddress(Bcc))
            {
                return EFTAdhocValidationStatus.Error_BccIsInvalid;
            }

            if (!isValidEmailDomain(Bcc))
            {
                return EFTAdhocValidationStatus.Error_BccContainsRestrictedDomains;
            }




            return EFTAdhocValidationStatus.Ok;


        }

        /// <summary>
        /// Mails an error report from the system address to the administrator address, filling the
        /// DATA and SERVER_TIME placeholders of the report template. Returns true once SendMessage
        /// returns; any exception from template loading or sending propagates to the caller rather
        /// than producing false.
        /// </summary>
        public static bool ReportProblem(string data)
        {
            bool blnSucceeded = false;
            MailHelper objMail = new MailHelper();

            objMail.MailValues = new Hashtable();
            // Placeholder keys use the same \%NAME\% form as every other MailValues key in this
            // class.
            objMail.MailValues.Add(@"\%DATA\%", data);
            objMail.MailValues.Add(@"\%SERVER_TIME\%", Convert.ToString(DateTime.Now));



            GlobalFunction.Log("START -> ReportProblem", LogLevelTypes.Events);

            // The template variant follows EmailTemplateFormat: the HTML template when it is HTML,
            // and the plain-text template in every other case.
            String strBody;
            if (MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
            {
                strBody = objMail.GetMailContentFromTemplate(MailContent.ErrorReportTemplate);
            }
            else
            {
                strBody = objMail.GetMailContentFromTemplate(MailContent.ErrorReportTemplateTextPlain);
            }


            // The two empty strings fill the Cc and Bcc positions, so the report goes to the
            // administrator address alone.
            objMail.SendMessage(Adhoc.SystemEmail, Adhoc.AdminsitratorEmail, String.Empty, String.Empty, "SAT Error Report system", strBody, false, false);



            // Reached only when the send did not throw; there is no path that returns false.
            blnSucceeded = true;

            GlobalFunction.Log("END -> ReportProblem", LogLevelTypes.Events);

            return blnSucceeded;

        }



        /// <summary>
        /// Sends the credentials of a finished temporary account to the people configured by
        /// Adhoc.EmailBehavior, then moves the account from state 1 to state 2. Order of work:
        /// validate the state and password, optionally check From against Active Directory, build
        /// every template placeholder, choose and send the templates, and only then record the new
        /// state. An account not in state 1, or with a password the site rejects, causes an
        /// ApplicationException with code 10030 and sends nothing.
        /// </summary>
        public static void sendEmailNotifications(string TemporaryUserName, string TemporaryPassword, string To, string From, string Cc, string Bcc, string Subject, string Body, bool AllowUploads, bool SendMeCopy, List<EFTFileInfo> TemporaryUploadedFiles)
        {
            String strBody;


            GlobalFunction.Log("START -> Send Email", LogLevelTypes.Events);



            // NewState 2 passes only when the stored marker is 1, which
            // finalizeTemporaryUserInformation writes; a fresh account at 0 or one already mailed
            // at 2 is refused.
            if (ValidateAccountState(TemporaryUserName, TemporaryPassword, 2))
            {
                // When the From field is locked and AD checking is enabled, From must equal the
                // sender attribute of the current thread's identity. A mismatch throws before any
                // mail goes out, so the account stays in state 1.
                if (FromFieldIsLocked() && ActiveDirectoryExtensions.ValidateEmailAddressesFromAD)
                {
                    adUser objadUser = new adUser();
                        objadUser.LoadConfiguration();
                        if (From != objadUser.GetUserProperty(Thread.CurrentPrincipal.Identity, objadUser.SenderEmailDisplayAttribute))
                        {
                            throw new ApplicationException("E-mail field validation failed. Missing or non-matching values.");
                        }                  

                }



                // The file list ends every name with a separator, the last one included: files
                // a.txt and b.txt give "a.txt<BR>b.txt<BR>" in HTML mode and "a.txt\na.txt\n"
                // style lines in text mode; no files give an empty string.
                string strFileList = String.Empty;


                foreach (EFTFileInfo objTempFile in TemporaryUploadedFiles)
                {
                    if (MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                    {
                        strFileList += objTempFile.Filename + "<BR>";
                    }
                    else
                    {
                        strFileList += objTempFile.Filename + "\n";
                    }

                }


                // A single MailHelper and one placeholder table serve every message sent below, so
                // every template sees the same values.
                MailHelper objMail = new MailHelper();
                objMail.MailValues = new Hashtable();




                // Body is HTML-encoded first and newlines turned into <BR> afterwards; doing it
                // the other way round would encode the inserted tags and show them as text.
                if (MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                {
                    objMail.MailValues.Add(@"\%NOTES\%", HttpUtility.HtmlEncode(Body).Replace("\n", "<BR>"));
                    objMail.MailValues.Add(@"\%SUBJECT\%", HttpUtility.HtmlEncode(Subject));
                }
                else
                {
                    // Plain-text templates receive Body and Subject unchanged.
                    objMail.MailValues.Add(@"\%NOTES\%", Body);
                    objMail.MailValues.Add(@"\%SUBJECT\%", Subject);
                }



                objMail.MailValues.Add(@"\%FILE_LIST\%", strFileList);


                // EID is a random number from 0 to 999 seeded with the tick count, so two messages
                // can carry the same value.
                Random rnd = new Random(Environment.TickCount);
                objMail.MailValues.Add(@"\%EID\%", rnd.Next(0, 1000));

                objMail.MailValues.Add(@"\%URL\%", MailContent.URLPattern);


                // The "username:password" pair goes through GlobalFunction.Encode64 and is then
                // URL-encoded so it can sit in the wtcQID query parameter of the single-click
                // link.
                String strURLEncodedAccount = HttpUtility.UrlEncode(GlobalFunction.Encode64(TemporaryUserName + ":" + TemporaryPassword));


                objMail.MailValues.Add(@"\%SINGLE_CLICK_URL\%", MailContent.URLPattern + "?wtcQID=" + strURLEncodedAccount);
                objMail.MailValues.Add(@"\%USERNAME\%", TemporaryUserName);

                //if in text mode we must not encode the password
                if (MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                {
                    objMail.MailValues.Add(@"\%PASSWORD\%", HttpUtility.HtmlEncode(TemporaryPassword));
                }
                else
                {
                    objMail.MailValues.Add(@"\%PASSWORD\%", TemporaryPassword);
                }

                // In HTML mode the logo placeholder becomes an image that refers to an attachment
                // by content id "Logo", unless RemoveImageLogoAttachment is set; text mode always
                // gets an empty string.
                if (MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                {
                    if (MailContent.RemoveImageLogoAttachment)
                    {
                        objMail.MailValues.Add(@"\%IMAGE_LOGO\%", "");
                    }
                    else
                    {
                        objMail.MailValues.Add(@"\%IMAGE_LOGO\%", "<img src='cid:Logo'>");
                    }
                }
                else
                {
                    objMail.MailValues.Add(@"\%IMAGE_LOGO\%", "");
                }



                // EXPIRY_DAYS takes the configured Adhoc.Expirydays value directly, the same one
                // finalizeTemporaryUserInformation uses for the real expiry date.
                objMail.MailValues.Add(@"\%EXPIRY_DAYS\%", Adhoc.Expirydays);
                objMail.MailValues.Add(@"\%FROM\%", From);
                objMail.MailValues.Add(@"\%SERVER_TIME\%", Convert.ToString(DateTime.Now));
                objMail.MailValues.Add(@"\%TO_USER_EMAIL\%", To);

                // The logo path is built by plain concatenation, so ImageLogoPath must end with a
                // directory separator for the file name to land inside that folder.
                objMail.ImageLogoFile = new FileInfo(MailContent.ImageLogoPath + MailContent.ImageLogoFileName);



                // The HTML and plain-text switches mirror each other and differ only in which
                // template set they use. A maintainer adding a behaviour must add it to both. An
                // unknown behaviour falls back to the combined username and password message to
                // the recipient.
                if (MailContent.EmailTemplateFormat == EmailTemplateTypes.HTML)
                {
                    switch (Adhoc.EmailBehavior)
                    {
                        // One message to To, Cc and Bcc from the sender, holding both the username
                        // and the password.
                        case EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient:
                            //Generate message for user
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernamePasswordTemplate);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);

                            break;

                        // Two messages from the sender to the same recipients: first the username
                        // template, then the password template.
                        case EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernameMessageTemplate);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);

                            strBody = objMail.GetMailContentFromTemplate(MailContent.PasswordMessageTemplate);

                            // An offset of zero sends the password message at once. Any other
                            // value hands it to SendMessageAsync instead, so the method can return
                            // before that message has gone out.
                            if (Adhoc.PasswordEmailOffset == 0)
                            {
                                objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            else
                            {
                                objMail.SendMessageAsync(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }

                            break;

                        // Both messages come from the system address and go to the sender's own
                        // address. Cc and Bcc are still passed, so anyone listed there also
                        // receives them.
                        case EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToSender:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernameMessageTemplate);
                            objMail.SendMessage(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);

                            strBody = objMail.GetMailContentFromTemplate(MailContent.PasswordMessageTemplate);
                            if (Adhoc.PasswordEmailOffset == 0)
                            {
                                objMail.SendMessage(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            else
                            {
                                objMail.SendMessageAsync(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            break;

                        // The username message goes from the sender to the recipient, and the
                        // password message goes from the system address back to the sender.
                        case EmailBehaviorTypes.UsernameToRecipientAndPasswordToSender:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernameMessageTemplate);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            strBody = objMail.GetMailContentFromTemplate(MailContent.PasswordMessageTemplate);

                            if (Adhoc.PasswordEmailOffset == 0)
                            {
                                objMail.SendMessage(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            else
                            {
                                objMail.SendMessageAsync(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            break;

                        // A single message built from the single-click template, which can use the
                        // SINGLE_CLICK_URL placeholder holding the encoded credentials.
                        case EmailBehaviorTypes.SingleClickAuthentication:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.SingleClickAuthMessageTemplate);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            break;

                        default:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernamePasswordTemplate);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            break;

                    }
                }
                else
                {
                    // Plain-text branch: the same five behaviours and default as above, each using
                    // the TextPlain template.
                    switch (Adhoc.EmailBehavior)
                    {
                        case EmailBehaviorTypes.UsernameAndPasswordInOneEmailToRecipient:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernamePasswordTemplateTextPlain);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            break;

                        case EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToRecipient:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernameMessageTemplateTextPlain);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);

                            strBody = objMail.GetMailContentFromTemplate(MailContent.PasswordMessageTemplateTextPlain);

                            if (Adhoc.PasswordEmailOffset == 0)
                            {
                                objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            else
                            {
                                objMail.SendMessageAsync(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            break;

                        case EmailBehaviorTypes.UsernameAndPasswordInSeperateEmailsToSender:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernameMessageTemplateTextPlain);
                            objMail.SendMessage(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);

                            strBody = objMail.GetMailContentFromTemplate(MailContent.PasswordMessageTemplateTextPlain);

                            if (Adhoc.PasswordEmailOffset == 0)
                            {
                                objMail.SendMessage(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            else
                            {
                                objMail.SendMessageAsync(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            break;

                        case EmailBehaviorTypes.UsernameToRecipientAndPasswordToSender:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernameMessageTemplateTextPlain);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);

                            strBody = objMail.GetMailContentFromTemplate(MailContent.PasswordMessageTemplateTextPlain);

                            if (Adhoc.PasswordEmailOffset == 0)
                            {
                                objMail.SendMessage(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            else
                            {
                                objMail.SendMessageAsync(Adhoc.SystemEmail, From, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            }
                            break;

                        case EmailBehaviorTypes.SingleClickAuthentication:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.SingleClickAuthMessageTemplateTextPlain);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            break;

                        default:
                            strBody = objMail.GetMailContentFromTemplate(MailContent.UsernamePasswordTemplateTextPlain);
                            objMail.SendMessage(From, To, Cc, Bcc, Subject, strBody, SendMeCopy, false);
                            break;
                    }

                }



                // The state is written without a second check (PerformValidation false) because
                // the check at the top already passed. If a send above throws, this line is never
                // reached and the account stays in state 1, so a later call passes validation
                // again.
                ChangeAccountState(TemporaryUserName, TemporaryPassword, 2, false);
                GlobalFunction.Log(String.Format("   Email sent successfully."), LogLevelTypes.Info);




            }
            else
            {
                GlobalFunction.Log("Account user state is invalid", LogLevelTypes.Error);
                // Error code 10030 is shared with finalizeTemporaryUserInformation for a failed
                // state check; details appear only in the log.
                throw new ApplicationException("An Internal error has occurred. Error Code 10030");
            }


            GlobalFunction.Log("END-> Send Email", LogLevelTypes.Events);
            return;



        }



        /// <summary>
        /// Returns the configured expiry length in days without consulting the server.
        /// </summary>
        public static short GetExpirationDays()
        {
            return Adhoc.Expirydays;
        }

        /// <summary>
        /// The From field counts as locked only when both
        /// ActiveDirectoryExtensions.SetFromFieldWithEmail and Adhoc.LockFromField are true.
        /// </summary>
        public static bool FromFieldIsLocked()
        {
            if (!ActiveDirectoryExtensions.SetFromFieldWithEmail)
            {
                return false;
            }


            return Adhoc.LockFromField;
        }

        /// <summary>
        /// Delegates the password change to the configured site with no state check, so it works on
        /// an account in any state.
        /// </summary>
        public static void ChangeUserPassword(string TemporaryUserName, string NewTemporaryPassword)
        {
            EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);
            objSite.ChangeUserPassword(TemporaryUserName, NewTemporaryPassword);


        }

        /// <summary>
        /// Grants a freshly created temporary account rights to put files into its own home folder:
        /// listing, upload, append and folder creation, but no download. It needs the account to
        /// exist already, because LoadGeneralSettings supplies the HomeFolder the permission
        /// targets. A load failure is rethrown with code 10016 and a permission failure with code
        /// 10015.
        /// </summary>
        public static void PrepareAccountforTempUpload(string TemporaryUserName)
        {


            EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);
            EFTServices.User objUser = new EFTServices.User(Adhoc.SiteName, TemporaryUserName);

            try
            {
                GlobalFunction.Log(String.Format("      Getting a reference to the user '{0}' on site '{1}'...", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Verbose);
                objUser.LoadGeneralSettings();
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(String.Format("      Could not get a reference to the user {0} on site {1}, Error:{2}", TemporaryUserName, Adhoc.SiteName, ex.Message), LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10016", ex);
            }
            GlobalFunction.Log(String.Format("      Successfully get reference to the user '{0}' on site '{1}'.", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Info);




            // Only the flags set below are assigned; any other permission keeps whatever default
            // PermissionSet gives it.
            EFTServices.PermissionSet objPermission = new EFTServices.PermissionSet();


            objPermission.Folder = objUser.HomeFolder;
            objPermission.Client = TemporaryUserName;


            objPermission.DirList = true;
            objPermission.FileDownload = false;


            GlobalFunction.Log(String.Format("      Setting file upload and append permissions for temporary EFT user '{0}'...", TemporaryUserName), LogLevelTypes.Verbose);
            objPermission.FileUpload = true;
            objPermission.FileAppend = true;
            objPermission.DirCreate = true;

            try
            {
                // This call passes true as the second argument, where
                // finalizeTemporaryUserInformation passes false when it writes the final
                // permissions.
                objSite.SetPermissions(objPermission, true);
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(String.Format("      Failed to set permissions for user {0} on site {1}\n\n\n Error: {2} StackTrace: {3}", TemporaryUserName, Adhoc.SiteName, ex.Message, ex.StackTrace), LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10015", ex);

            }
            GlobalFunction.Log(String.Format("      Successfully set file upload and directory listing permissions for temporary EFT user '{0}'.", TemporaryUserName), LogLevelTypes.Info);
        }

        /// <summary>
        /// Returns true only when the site exists, the password is empty or accepted by the site,
        /// the user exists, and the stored state is exactly NewState minus one. An empty password
        /// skips the password check, which is how finalizeTemporaryUserInformation calls it. Every
        /// failure is logged and yields false; nothing is thrown by the method's own checks.
        /// </summary>
        private static bool ValidateAccountState(string TemporaryUserName, string TemporaryPassword, int NewState)
        {

            bool blnResult = false;

            GlobalFunction.Log("START-> ValidateAccountState", LogLevelTypes.Events);

            EFTServices.Server objeftServer = new EFTServices.Server();

        
          
            GlobalFunction.Log(String.Format("   Searching for Site '{0}' ", Adhoc.SiteName), LogLevelTypes.Verbose);






            // If the site is missing, no error is logged and the method returns false with only
            // the START and END entries written.
            if (objeftServer.SiteExist(Adhoc.SiteName))
            {
                GlobalFunction.Log(String.Format("   '{0}' Site Name Found on EFT Server...", Adhoc.SiteName), LogLevelTypes.Verbose);
                EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);
                GlobalFunction.Log(String.Format("   Validating Password for [{0}] account...", TemporaryUserName), LogLevelTypes.Info);
                if (String.IsNullOrEmpty(TemporaryPassword) || objSite.ValidatePassword(TemporaryUserName, TemporaryPassword))
                {
                    GlobalFunction.Log(String.Format("   Searching for Account '{0}' on {1} ", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Verbose);
                    EFTServices.User objuser = new EFTServices.User(Adhoc.SiteName, TemporaryUserName);
                    if (objuser.Exist())
                    {
                        GlobalFunction.Log(String.Format("   User account '{0}' found on {1} ", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Info);
                        objuser.LoadGeneralSettings();

                        int intOldState;
                        // The state is read back out of FullName. If the marker is missing or not
                        // a number, TryParse leaves intOldState at 0, so such an account is
                        // treated as state 0.
                        int.TryParse(GlobalFunction.ExtractValueFromFullName(objuser.FullName, "(STATE="), out intOldState);
                        GlobalFunction.Log(String.Format("   OldState=[{0}]; NewState=[{1}]  ", intOldState.ToString(), NewState.ToString()), LogLevelTypes.Verbose);
                        // Example: stored 0 and NewState 1 gives 0 < 1 and 0 + 1 == 1, so the
                        // result is true. Stored 0 and NewState 2 fails the second test, and
                        // stored 2 and NewState 2 fails the first. Each failure has its own log
                        // message.
                        if (intOldState < NewState)
                        {
                            if (intOldState + 1 == NewState)
                            {
                                blnResult = true;
                            }
                            else
                            {
                                GlobalFunction.Log(String.Format("   New State is not the next logical state than old State"), LogLevelTypes.Error);

                            }
                        }
                        else
                        {
                            GlobalFunction.Log(String.Format("   New state must be greater than old state.  "), LogLevelTypes.Error);
                        }

                    }
                    else
                    {
                        GlobalFunction.Log(String.Format("   User account '{0}' NOT found on {1} ", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Error);

                    }

                }
                else
                {
                    GlobalFunction.Log(String.Format("   Password provided is not valid for User account '{0}' ", TemporaryUserName), LogLevelTypes.Error);
                }
            }

            GlobalFunction.Log("END-> ValidateAccountState", LogLevelTypes.Events);
            return blnResult;
        }

        /// <summary>
        /// Rewrites the "(STATE=" marker in FullName with NewState and saves the user. With
        /// PerformValidation false the transition check is skipped; both callers here pass false
        /// after running ValidateAccountState themselves. Returns false without throwing when the
        /// user does not exist; neither caller here reads the result.
        /// </summary>
        private static bool ChangeAccountState(string TemporaryUserName, string TemporaryPassword, int NewState, bool PerformValidation)
        {


            bool blnResult = false;

            GlobalFunction.Log("START-> ChangeAccountState", LogLevelTypes.Events);



            if (!PerformValidation || ValidateAccountState(TemporaryUserName, TemporaryPassword, NewState))
            {
                GlobalFunction.Log(String.Format("   Searching for Account '{0}' on {1} ", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Verbose);
                EFTServices.User objuser = new EFTServices.User(Adhoc.SiteName, TemporaryUserName);
                if (objuser.Exist())
                {
                    GlobalFunction.Log(String.Format("   User account '{0}' found on {1} ", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Info);
                    objuser.LoadGeneralSettings();

                    GlobalFunction.Log(String.Format("   Changing user account [{0}] state {1}", TemporaryUserName, NewState.ToString()), LogLevelTypes.Verbose);
                    objuser.FullName = GlobalFunction.InsertValueToFullName(objuser.FullName, "(STATE=", NewState.ToString());
                    objuser.SaveGeneralSettings();
                    GlobalFunction.Log(String.Format("   '{0}' User account state changed to [{1}]", TemporaryUserName, NewState.ToString()), LogLevelTypes.Verbose);
                    blnResult = true;

                }
                else
                {
                    GlobalFunction.Log(String.Format("   User account '{0}' NOT found on {1} ", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Error);

                }
            }

            GlobalFunction.Log("END-> ChangeAccountState", LogLevelTypes.Events);

            return blnResult;
        }
        



        /// <summary>
        /// Produces a random account name of Adhoc.TempUserNameLength characters through
        /// GlobalFunction.rndPasswd. The second argument uses integer division, so a length of 10
        /// passes 2 and a length of 12 passes 3.
        /// </summary>
        public static String GenerateTemporaryAccount()
        {


            return GlobalFunction.rndPasswd(Adhoc.TempUserNameLength, Adhoc.TempUserNameLength / 4, 0, 0, 0, false);


        }

        /// <summary>
        /// Asks the site to generate a password for the user that fits the configured settings
        /// level. If the site does not exist, the method returns an empty string without an error.
        /// Any exception is logged and rethrown as code 10024.
        /// </summary>
        public static string GeneratePassword(string TemporaryUserName)
        {
            string strTempPassword = "";


            try
            {



                GlobalFunction.Log(String.Format("      Creating Complex Password for user '{0}' on site '{1}' ...", TemporaryUserName, Adhoc.SiteName), LogLevelTypes.Verbose);


                EFTServices.Server objeftServer = new EFTServices.Server();

                if (objeftServer.SiteExist(Adhoc.SiteName))
                {
                    EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);

                    strTempPassword = objSite.CreateComplexPassword(TemporaryUserName, Adhoc.SettingsLevel);
                }


                GlobalFunction.Log(String.Format("      Complex Password for user '{0}' created .", TemporaryUserName), LogLevelTypes.Info);

            }
            catch (Exception ex)
            {
                GlobalFunction.Log(String.Format("      The Complex Password for user '{0}' can not be created on site {1} Error: {2} \n\n\n StackTrace: {3}", TemporaryUserName, Adhoc.SiteName, ex.Message, ex.StackTrace), LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10024", ex);
            }

            return strTempPassword;



        }

        /// <summary>
        /// Creates the temporary account on the configured site using the settings-level template.
        /// It expires tomorrow, is enabled, has a home folder "/&lt;level&gt;/&lt;username&gt;"
        /// treated as its root, and starts in state 0. If the site is missing, nothing is created
        /// and no exception is raised, so the caller only learns of it when a later step fails to
        /// find the user.
        /// </summary>
        public static void createTemporaryUser(string TemporaryUserName, string TemporaryPassword)
        {

            GlobalFunction.Log("START-> Create Temporary User", LogLevelTypes.Events);


            //Create the temporary user
            GlobalFunction.Log(String.Format("   Creating EFT Temporary User for Setting level {0} on EFT Server...", Adhoc.SettingsLevel), LogLevelTypes.Info);



            EFTServices.Server objeftServer = new EFTServices.Server();

            if (objeftServer.SiteExist(Adhoc.SiteName))
            {
                EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);
                EFTServices.User objUser = new EFTServices.User(Adhoc.SiteName, TemporaryUserName);

                objUser.UserSettingTemplate = Adhoc.SettingsLevel;



                // The one-day expiry is provisional; finalizeTemporaryUserInformation replaces it
                // with Adhoc.Expirydays when that value is 0 or more.
                System.DateTime expDate = System.DateTime.Today.AddDays(1);
                objUser.Expire.Inherited = false;
                objUser.Expire.Value = true;
                objUser.ExpirationDate = expDate.ToString();


                // At this point FullName holds only the state marker.
                // finalizeTemporaryUserInformation later moves it to 1 and appends the display
                // name and a URL marker.
                objUser.FullName = "(STATE=0)";




                objUser.HomeFolder = "/" + Adhoc.SettingsLevel + "/" + TemporaryUserName;
                objUser.HasHomeFolder.Value = true;
                objUser.AutoAssignFolder = true;
                objUser.Enable.Value = true;
                objUser.Password = TemporaryPassword;



                objUser.Passwordtype = EFTServices.PasswordType.Regular;

                try
                {

                    GlobalFunction.Log(String.Format("      Setting home directory..."), LogLevelTypes.Verbose);
                    // The root flag is set before SaveGeneralSettings so it is stored in the same
                    // save; a failure here is rethrown as code 10017 and the user is not saved.
                    objUser.IsHomeFolderRoot.SetValue(true, false);
                    GlobalFunction.Log(String.Format("      Successfully set home directory."), LogLevelTypes.Info);

                }
                catch (Exception ex)
                {
                    GlobalFunction.Log(String.Format("      Could not set user home directory as root folder for user {0} on site {1}, Error:{2}", TemporaryUserName, Adhoc.SiteName, ex.Message), LogLevelTypes.Error);
                    throw new ApplicationException("An Internal error has occurred. Error Code 10017", ex);
                }


                objUser.SaveGeneralSettings();


                GlobalFunction.Log("END-> Create Temporary User", LogLevelTypes.Events);
            }




        }


        /// <summary>
        /// Completes a temporary account after its uploads: it requires state 0, with the password
        /// check skipped by passing "". It sets the real expiry, enables the account and stores
        /// contact details, saves them, then applies final permissions from the configured masks.
        /// After that it decrements the transaction counter and records state 1. A failed state
        /// check throws code 10030 before anything is changed.
        /// </summary>
        public static void finalizeTemporaryUserInformation(String username, String FullName, String Description, string Phone, string Fax, string Email, string Custom1, string Custom2, string Custom3, string Comments, bool AllowUploads)
        {
            char[] delimiterChars = { ';', ' ' };
            Email = Email.Trim(delimiterChars);

            GlobalFunction.Log("START-> Finalize Temporary User Information", LogLevelTypes.Events);


            GlobalFunction.Log(String.Format("   Finalizing Temporary User Information..."), LogLevelTypes.Info);





            if (ValidateAccountState(username, "", 1))
            {
                EFTServices.User objUser = new EFTServices.User(Adhoc.SiteName, username);
                objUser.LoadGeneralSettings();

                try
                {
                    DateTime dtExpireDate;
                    // A negative Adhoc.Expirydays leaves the expiry set by createTemporaryUser in
                    // place. For example, 7 sets the expiry to today plus seven days.
                    if (Adhoc.Expirydays > -1)
                    {
                        dtExpireDate = DateTime.Today.AddDays(Adhoc.Expirydays);
                        try
                        {
                            GlobalFunction.Log(String.Format("      Setting expiry date for user '{0}' on site '{1}'...", username, Adhoc.SiteName), LogLevelTypes.Verbose);
                            objUser.Expire.Value = true;
                            objUser.ExpirationDate = dtExpireDate.ToString();
                            GlobalFunction.Log(String.Format("      Successfully set expiry date for user '{0}' on site '{1}'.", username, Adhoc.SiteName), LogLevelTypes.Info);
                        }
                        catch (Exception ex)
                        {
                            GlobalFunction.Log(String.Format("      Failed to set expiry date for user '{0}' on site '{1}', Error:{2}", username, Adhoc.SiteName, ex.Message), LogLevelTypes.Error);
                            throw new ApplicationException("An Internal error has occurred. Error Code 10018", ex);
                        }

                        GlobalFunction.Log(String.Format("   Successfully created temporary user for Setting level '{0}' on EFT Server created. ", Adhoc.SettingsLevel), LogLevelTypes.Info);
                    }


                    try
                    {
                        GlobalFunction.Log(String.Format("      Setting Email for user '{0}' on site '{1}'...", username, Adhoc.SiteName), LogLevelTypes.Verbose);
                        objUser.Enable.Value = true;
                        objUser.Email = Email;
                        // InsertValueToFullName sets the state marker to 1, and the caller's
                        // FullName and a "(URL=" marker holding MailContent.URLPattern are
                        // appended after it. The saved FullName therefore already says state 1
                        // before ChangeAccountState runs below.
                        objUser.FullName = GlobalFunction.InsertValueToFullName(objUser.FullName, "(STATE=", "1") + FullName + "(URL=" + MailContent.URLPattern + ")";
                        objUser.Description = Description;
                        objUser.Phone = Phone;
                        objUser.Fax = Fax;
                        objUser.Email = Email;
                        objUser.CustomField1 = Custom1;
                        objUser.CustomField2 = Custom2;
                        objUser.CustomField3 = Custom3;
                        objUser.Comments = Comments;

                        GlobalFunction.Log(String.Format("      Successfully set Email for user '{0}' on site '{1}'.", username, Adhoc.SiteName), LogLevelTypes.Info);
                    }
                    catch (Exception ex)
                    {
                        GlobalFunction.Log(String.Format("      Failed to set Email for user '{0}' on site '{1}', Error:{2}", username, Adhoc.SiteName, ex.Message), LogLevelTypes.Error);
                        throw new ApplicationException("An Internal error has occurred. Error Code 10018", ex);
                    }

                    GlobalFunction.Log(String.Format("   Successfully created temporary user for Setting level '{0}'. ", Adhoc.SettingsLevel), LogLevelTypes.Info);

                    objUser.SaveGeneralSettings();

                    EFTServices.PermissionSet objPermission = new EFTServices.PermissionSet();

                    objPermission.Client = objUser.UserName;
                    objPermission.Folder = objUser.HomeFolder;
                    // Without uploads, each flag comes from Adhoc.DefaultPermissionMask alone.
                    // With uploads, each flag combines the default and upload masks through
                    // Adhoc.PermissionOperator. In both cases DirShowInList is forced on.
                    if (AllowUploads == false)
                    {
                        objPermission.FileUpload = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.FileUpload);
                        objPermission.FileDownload = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.FileDownload);
                        objPermission.FileRename = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.FileRename);
                        objPermission.FileDelete = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.FileDelete);
                        objPermission.FileAppend = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.FileAppend);
                        objPermission.DirCreate = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.DirCreate);
                        objPermission.DirDelete = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.DirDelete);
                        objPermission.DirList = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.DirList);
                        objPermission.DirShowHidden = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.DirShowHidden);
                        objPermission.DirShowInList = true;
                        objPermission.DirShowReadOnly = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, EFTServices.PermissionsTypes.DirShowReadOnly);
                    }
                    else
                    {
                        objPermission.FileUpload = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.FileUpload);
                        objPermission.FileDownload = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.FileDownload);
                        objPermission.FileRename = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.FileRename);
                        objPermission.FileDelete = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.FileDelete);
                        objPermission.FileAppend = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.FileAppend);
                        objPermission.DirCreate = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.DirCreate);
                        objPermission.DirDelete = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.DirDelete);
                        objPermission.DirList = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.DirList);
                        objPermission.DirShowHidden = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.DirShowHidden);
                        objPermission.DirShowInList = true;
                        objPermission.DirShowReadOnly = EFTServices.Site.isOn(ref Adhoc.DefaultPermissionMask, ref Adhoc.UploadPermissionMask, Adhoc.PermissionOperator, EFTServices.PermissionsTypes.DirShowReadOnly);
                    }


                    EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);
                    objSite.SetPermissions(objPermission, false);

                    // The counter is decreased only after the settings and permissions are saved
                    // without an exception.
                    Registration.DecreaseTotalTransaction(false);

                    // Writes state 1 without revalidation, since the state check at the top
                    // already passed.
                    ChangeAccountState(username, "", 1, false);
                }
                catch (Exception ex)
                {
                    GlobalFunction.Log(String.Format("   Failed to reset permissions for a user {0} on site {1}, error:{2}", username, Adhoc.SiteName, ex.Message), LogLevelTypes.Error);
                    throw new ApplicationException("An Internal error has occurred. Error Code 10019", ex);
                }

            }
            else
            {
                GlobalFunction.Log("Account user state is invalid", LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10030");
            }

            GlobalFunction.Log("  Successfully finalized temporary User Information", LogLevelTypes.Info);


            GlobalFunction.Log("END-> Finalize Temporary User Information", LogLevelTypes.Events);
        }

        /// <summary>
        /// Writes an audit record only when the server reports ARM enabled; otherwise it returns
        /// true at once without writing. The transaction row, file rows and recipient rows share
        /// one new uppercase GUID. Recipient rows use type 0 for To, 1 for Cc and 2 for Bcc. Any
        /// exception is logged and swallowed, giving false, and rows already written before the
        /// failure remain.
        /// </summary>
        public static bool logTransactionToDatabase(string RemoteIPAddress, string strUserName, string strPassword, int intExpiryDays, string strFrom, string strTo, string strCC, string strBcc, string strSubject, string strBody, List<EFTFileInfo> colFiles)
        {

            bool blnSucceeded = false;


            EFTServices.Server objeftServer = new EFTServices.Server();

            if (objeftServer.IsARMEnabled)
            {

                try
                {
                    string strGUID = Guid.NewGuid().ToString().ToUpper();


                    // Text fields pass through escapeDatabaseString before storage; the site name,
                    // expiry, IP address and an empty final argument are passed as they are.
                    objeftServer.AuditSATTransaction(strGUID, GlobalFunction.escapeDatabaseString(strFrom), GlobalFunction.escapeDatabaseString(strSubject), GlobalFunction.escapeDatabaseString(strBody), GlobalFunction.escapeDatabaseString(strUserName), GlobalFunction.escapeDatabaseString(strPassword), Adhoc.SiteName, intExpiryDays, RemoteIPAddress, String.Empty);


                    // A null or empty file list writes no file rows and is not an error.
                    if (colFiles != null)
                    {
                        if (colFiles.Count > 0)
                        {
                            foreach (EFTFileInfo objFile in colFiles)
                            {

                                objeftServer.AuditSATFile(strGUID, GlobalFunction.escapeDatabaseString(objFile.Filename), objFile.Size);

                            }

                        }
                    }



                    string[] arrayRecipients = strTo.Split(';', ',');
                    foreach (string strRecipient in arrayRecipients)
                    {
                        if (!(strRecipient == ""))
                        {
                            objeftServer.AuditSATEmail(strGUID, GlobalFunction.escapeDatabaseString(strRecipient), 0);
                        }

                    }




                    string[] arrayCcRecipients = strCC.Split(';', ',');
                    foreach (string strRecipient in arrayCcRecipients)
                    {
                        if (!(strRecipient == ""))
                        {
                            objeftServer.AuditSATEmail(strGUID, GlobalFunction.escapeDatabaseString(strRecipient), 1);
                        }
                    }



                    string[] arrayBccRecipients = strBcc.Split(';', ',');
                    foreach (string strRecipient in arrayBccRecipients)
                    {
                        if (!(strRecipient == ""))
                        {
                            objeftServer.AuditSATEmail(strGUID, GlobalFunction.escapeDatabaseString(strRecipient), 2);
                        }
                    }


                    blnSucceeded = true;



                }
                catch (Exception ex)
                {
                    GlobalFunction.Log(String.Format("Exception trying to log to database:Error:  {0} \n", ex.Message), LogLevelTypes.Error);

                }
            }
            else
            {
                return true;
            }


            return blnSucceeded;






        }

        public static Boolean isValidEmailDomain(string email)
        {
            if (!String.IsNullOrEmpty(email))
            {
                string[] arrayRecipients = email.Trim().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string emailAddress in arrayRecipients)
                {



                    if (Adhoc.EnableEmailFiltering)
                    {
                        if (isValidDestinationDomain(emailAddress))
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // With filtering off the loop returns on its first entry, so no address is
                        // inspected.
                        return true;
                    }

                }
                return true;
            }
            return true;


        }

        public static Boolean isValidEmailAddress(string email)
        {
            if (!String.IsNullOrEmpty(email))
            {
                string[] arrayRecipients = email.Trim().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string emailAddress in arrayRecipients)
                {
                    if (GlobalFunction.IsEmail(emailAddress))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }

                }
                return true;
            }
            return true;


        }




        private static Boolean isValidDestinationDomain(string emailAddress)
        {



            string[] wlistRecipients = Adhoc.WhiteListDestinationDomain.Split(',', ';');
            string[] blistRecipients = Adhoc.BlackListDestinationDomain.Split(',', ';');

            //use blacklist
            if ((Adhoc.WhiteListDestinationDomain.Trim() == "*") || (Adhoc.WhiteListDestinationDomain.Trim() == ""))
            {
                if (Adhoc.BlackListDestinationDomain.Trim() == "")
                {
                    return true;
                }
                else
                {
                    // A trailing separator in the blacklist yields an empty entry, and Contains
                    // with an empty string matches every address, so every address would be
                    // rejected.
                    foreach (string s in blistRecipients)
                    {
                        if (emailAddress.Contains(s.Trim()))
                        {
                            return false;
                        }
                    }
                }
            }

            //use white list only

            if (Adhoc.WhiteListDestinationDomain.Trim() != "*" && (Adhoc.WhiteListDestinationDomain.Trim() != "") && Adhoc.BlackListDestinationDomain.Trim() == "*")
            {
                foreach (string s in wlistRecipients)
                {
                    if (emailAddress.Contains(s.Trim()))
                    {
                        return true;
                    }
                }
                return false;
            }


            return true;






        }


        public static String[] GetFriendlyName(String data)
        {

            String[] arData = new String[2];

            String[] arEmails = data.Replace(",", ";").Split(';');
            String strEmails = "";
            String strNames = "";


              

            foreach (string s in arEmails)
            {

                if (GlobalFunction.IsEmail(s))
                {
                    strEmails += s + ";";
                    strNames += convertEmailtoName(s) + ";";
                }
                else
                {
                    strNames += checkName(s) + ";";
                    strEmails += convertNametoEmail(checkName(s)) + ";";

                }

            }

            // Each entry added a trailing ';', so only the last one is removed; empty entries in
            // the input still leave ";;" inside the result.
            if (strEmails.EndsWith(";"))
            {
                strEmails = strEmails.Substring(0, strEmails.Length - 1);
            }

            if (strNames.EndsWith(";"))
            {
                strNames = strNames.Substring(0, strNames.Length - 1);
            }

            arData[0] = strNames;
            arData[1] = strEmails;
            return arData;
        }


        /// <summary>
        /// With smart text boxes off, the name is returned unchanged and untrimmed. Otherwise it is
        /// trimmed and its parentheses stripped, then matched case-insensitively as a substring of
        /// each cached user's FullName. The first hit returns "(FullName)". For example, "(jo)"
        /// becomes "jo", which matches "Jo Smith" and returns "(Jo Smith)". No hit returns the
        /// cleaned name.
        /// </summary>
        private static String checkName(String name)
        {
            if (Adhoc.UseSmartEmailTextBoxes) 
            {
                List<EFTUSERINFO> colUsers = LoadEFTUsers();

                String strFriendlyName = "";
                name = name.Trim();
                if (!(String.IsNullOrEmpty(name)))
                {


                    if (name.StartsWith("("))
                    {
                        // Replace removes every "(" in the name, not only the leading one.
                        name = name.Replace("(", "");
                    }



                    if (name.EndsWith(")"))
                    {
                        name = name.Replace(")", "");
                    }
                }

                if (!(String.IsNullOrEmpty(name)))
                {
                    foreach (EFTUSERINFO user in colUsers)
                    {
                        if (user.FullName.ToUpper().Contains(name.ToUpper().Trim()))
                        {
                            strFriendlyName = "(" + user.FullName + ")";
                            break;
                        }
                    }

                    if (!(String.IsNullOrEmpty(strFriendlyName)))
                    {
                        // Replacing the whole string with strFriendlyName yields strFriendlyName
                        // itself.
                        name = name.Replace(name, strFriendlyName);
                    }

                }
            }
            return name;
        }

        /// <summary>
        /// Looks for a cached user whose Email equals the trimmed address, ignoring case, and
        /// returns "(FullName)" for the first match. The input is returned unchanged when there is
        /// no match or smart text boxes are off.
        /// </summary>
        private static String convertEmailtoName(String email)
        {
            if (Adhoc.UseSmartEmailTextBoxes)
            {

                List<EFTUSERINFO> colUsers = LoadEFTUsers();

                String strFriendlyName = "";

                foreach (EFTUSERINFO user in colUsers)
                {
                    if (user.Email.Equals(email.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        strFriendlyName = "(" + user.FullName + ")";
                        break;
                    }
                }

                if (!(String.IsNullOrEmpty(strFriendlyName)))
                {
                    email = email.Replace(email, strFriendlyName);
                }
            }
            return email;
        }


        /// <summary>
        /// Returns the email of the first cached user whose trimmed FullName appears inside the
        /// given name, case-sensitive; otherwise the name is returned unchanged. It receives
        /// checkName's output, so "(Jo Smith)" contains "Jo Smith" and resolves to that user's
        /// address.
        /// </summary>
        private static string convertNametoEmail(String name)
        {


            if (Adhoc.UseSmartEmailTextBoxes)
            {
                List<EFTUSERINFO> colUsers = LoadEFTUsers();
                String strEmail = "";

                foreach (EFTUSERINFO user in colUsers)
                {
                    if (name.Trim().Contains(user.FullName.Trim()))
                    {
                        strEmail = user.Email;
                        break;
                    }
                }

                if (!(String.IsNullOrEmpty(strEmail)))
                {
                    name = strEmail;
                }
            }
            return name;
        }
        /// <summary>
        /// Returns the user list from the "EFTUsers" cache entry. On a miss it rebuilds the list
        /// with GetUsersforSmartEmails and stores it for Adhoc.CacheDurationnEFTUsersMins minutes.
        /// Each name helper calls this for every entry it resolves, so one GetFriendlyName call
        /// reads the cache several times.
        /// </summary>
        private static List<EFTUSERINFO> LoadEFTUsers()
        {
            List<EFTUSERINFO> colUsers = new List<EFTUSERINFO>();

            CacheItem cachedUsers = Cache.Current["EFTUsers"];
            if (cachedUsers != null)
            {
                colUsers = (List<EFTUSERINFO>)cachedUsers.GetData();

            }
            else
            {

                colUsers = GetUsersforSmartEmails();
                Cache.Current.Add("EFTUsers", new CacheItem(TimeSpan.FromMinutes(Adhoc.CacheDurationnEFTUsersMins), colUsers));

            }
            return colUsers;

        }


        /// <summary>
        /// Checks that the configured site exists and, when the settings-level template is missing,
        /// creates it with home folder "/&lt;level&gt;/" and the physical folder if absent.
        /// Problems are appended to errorMessage instead of thrown, so an empty list after the call
        /// means the check passed.
        /// </summary>
        public static void TryConnect(ref List<String> errorMessage)
        {
            try
            {



                GlobalFunction.Log(String.Format("  Testing connection with EFT Server..."), LogLevelTypes.Events);



                GlobalFunction.Log(String.Format("      Retrieving Site ..."), LogLevelTypes.Verbose);

                EFTServices.Site objSite = new EFTServices.Site(Adhoc.SiteName);
                if (objSite.Exist())
                {


                    GlobalFunction.Log(String.Format("      Retrieving settings level..."), LogLevelTypes.Verbose);

                    EFTServices.UserTemplate objUserTemplate = new EFTServices.UserTemplate(Adhoc.SiteName, Adhoc.SettingsLevel);


                    if (objUserTemplate.Exist())
                    {
                        GlobalFunction.Log(String.Format("      Successfully retrieved settings level."), LogLevelTypes.Info);
                    }
                    else
                    {

                        GlobalFunction.Log(String.Format("      User Settings Template not found,  a new User Settings Template  wil be created."), LogLevelTypes.Info);

                        objUserTemplate.HasHomeFolder = true;
                        objUserTemplate.IsEnable = true;
                        objUserTemplate.HomeFolder = "/" + Adhoc.SettingsLevel + "/";
                        objUserTemplate.Description = " Setting Template used for SAT";
                        objUserTemplate.AllowChangePassword = false;
                        // The template is saved before its folder is checked, so a failure
                        // creating the folder leaves the template in place and adds the exception
                        // message to the list.
                        objUserTemplate.SaveGeneralSettings();

                        if (objSite.doesFolderExist(objUserTemplate.HomeFolder) == false)
                        {
                            objSite.CreatePhysicalFolder(objUserTemplate.HomeFolder);
                        }



                        GlobalFunction.Log(String.Format("      User Settings Template created in [" + objUserTemplate.HomeFolder + "]"), LogLevelTypes.Info);

                    }




                }
                else
                {
                    GlobalFunction.Log(String.Format("      EFT Site '{0}' doesn't exist in EFT Server.", Adhoc.SiteName), LogLevelTypes.Info);
                    errorMessage.Add(String.Format("EFT Site '{0}' doesn't exist in EFT Server.", Adhoc.SiteName));
                }
            }
            catch (ApplicationException objEx)
            {

                errorMessage.Add(objEx.Message);

            }
            catch (Exception ex)
            {
                errorMessage.Add(ex.Message);

            }


            return;
        }


        /// <summary>
        /// Builds the list used by the name helpers when smart text boxes are enabled, and returns
        /// an empty list otherwise. Adhoc.SmartEmailUsersSites is read as "site:template" pairs
        /// separated by commas; an item without a colon makes Split(':')[1] throw. Only users with
        /// a non-empty email, a non-empty full name and an address that passes isValidEmailAddress
        /// are included.
        /// </summary>
        public static List<EFTUSERINFO> GetUsersforSmartEmails()
        {
            List<EFTUSERINFO> colUsers = new List<EFTUSERINFO>();

            GlobalFunction.Log(String.Format("  Getting Users from EFT Server..."), LogLevelTypes.Events);

            if (Adhoc.UseSmartEmailTextBoxes)
            {
                foreach (String item in Adhoc.SmartEmailUsersSites.Split(','))
                {
                    String sSite = item.Split(':')[0].Trim();
                    String sAccountTemplate = item.Split(':')[1].Trim();


                    new EFTServices.Site(sSite);


                    // The pair naming this service's own site and settings level is skipped, so
                    // the temporary accounts created here never appear in the list. The site name
                    // comparison is case-sensitive and the template comparison is not.
                    if (sSite != Adhoc.SiteName || !Adhoc.SettingsLevel.Equals(sAccountTemplate, StringComparison.InvariantCultureIgnoreCase))
                    {

                        EFTServices.UserTemplate objUserTemplate = new EFTServices.UserTemplate(sSite, sAccountTemplate);
                        List<String> userNames = objUserTemplate.GetUserNames();
                        if (userNames.Count > 0)
                        {
                            foreach (string sUser in userNames)
                            {
                                EFTServices.User objUser = new EFTServices.User(sSite, sUser);
                                objUser.LoadGeneralSettings();
                                if (!String.IsNullOrEmpty(objUser.Email) && !String.IsNullOrEmpty(objUser.FullName))
                                {

                                    if (isValidEmailAddress(objUser.Email))
                                    {
                                        EFTUSERINFO user = new EFTUSERINFO();
                                        user.strUserName = objUser.UserName;
                                        user.strHomeFolder = objUser.HomeFolder;
                                        user.FullName = objUser.FullName;
                                        user.Email = objUser.Email;
                                        colUsers.Add(user);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return colUsers;

        }





        /// <summary>
        /// When ASP.NET role management is enabled, the result comes from Roles.IsUserInRole called
        /// with the identity's name. When it is disabled, every identity is accepted.
        /// </summary>
        public static Boolean AuthenticateUser(IIdentity currentUser)
        {
            
            bool blnAuthenticated = false;

            if (System.Web.Security.Roles.Enabled)
            {
                blnAuthenticated = System.Web.Security.Roles.IsUserInRole(currentUser.Name);
            }
            else
            {
                blnAuthenticated = true;//hard coded!!     
            }


            return blnAuthenticated;






        }


    }
}
