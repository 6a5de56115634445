/*
 * Wraps the framework's ActiveDirectoryMembershipProvider in a provider of its own. Every standard
 * membership member passes straight through to that inner instance. Initialize must run first: it
 * reads two extra settings of its own, builds the inner provider from the rest of the
 * configuration, and then initializes the base class. Before Initialize, the inner provider field
 * is null, so any member that touches it throws a NullReferenceException. GetUserEmail is the only
 * member with logic of its own, and it builds on the delegated GetUser.
 */
using System;
using System.Web.Security;
using System.Collections.Specialized;
using System.DirectoryServices;
using CaldaVel.EFTAdhoc;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTAdhoc.ActiveDirectory
{
    /// <summary>
    /// Apart from Initialize and GetUserEmail, each member returns or forwards the inner provider's
    /// result unchanged, so password rules, paging and user lookups all follow the inner provider's
    /// configuration.
    /// </summary>
    class ActiveDirectorySATMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// Inner provider that does all directory work; it is created and initialized inside
        /// Initialize and is never replaced afterwards.
        /// </summary>
        private ActiveDirectoryMembershipProvider admp;
        /// <summary>
        /// Set only when the configuration key is present and non-empty, so an empty value leaves
        /// the previous contents (null on a fresh instance).
        /// </summary>
        private String _connectionConfiguredDomainAccount;
        private String _domainKey;

        public string connectionConfiguredDomainAccount
        {
            get
            {
                return _connectionConfiguredDomainAccount;
            }
            set
            {
                _connectionConfiguredDomainAccount = value;
            }
        }

        public string domainKey
        {
            get
            {
                return _domainKey;
            }
            set
            {
                _domainKey = value;
            }
        }

        /// <summary>
        /// The configuration collection arrives from the membership system; this method reads it,
        /// trims it for the inner provider and then hands the untouched original to the base class.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Indexing a NameValueCollection with a missing key yields null, which IsNullOrEmpty
            // treats the same as an empty value.
            if (!String.IsNullOrEmpty(config["connectionConfiguredDomainAccount"]))
            {
                _connectionConfiguredDomainAccount = config["connectionConfiguredDomainAccount"];
            }

            if (!String.IsNullOrEmpty(config["domainKey"]))
            {
                _domainKey = config["domainKey"];
            }

            admp = new ActiveDirectoryMembershipProvider();
            // A copy is made so that removing the two custom keys does not change the caller's
            // collection, which base.Initialize still receives whole; the built-in provider
            // rejects attributes it does not recognise.
            NameValueCollection adConfig = new NameValueCollection(config);
            adConfig.Remove("connectionConfiguredDomainAccount");
            adConfig.Remove("domainKey");
            // The inner provider takes the same name as this one, so both report the same provider
            // name.
            admp.Initialize(name, adConfig);

            // Call the base class's Initialize method
            base.Initialize(name, config);
        }

        /// <summary>
        /// Looks the user up through the delegated GetUser with userIsOnline true; the user must
        /// exist, since a null result makes the Email access throw.
        /// </summary>
        public String GetUserEmail(String strLoggedInUser)
        {
            MembershipUser mUser = this.GetUser(strLoggedInUser, true);
            return mUser.Email;
        }


        /// <summary>
        /// Reads and writes go straight to the inner provider, so setting the name here changes the
        /// application the inner provider works against.
        /// </summary>
        public override string ApplicationName
        {
            get { return admp.ApplicationName; }
            set { admp.ApplicationName = value; }
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            return admp.ChangePassword(username, oldPassword, newPassword);
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            return admp.ChangePasswordQuestionAndAnswer(username, password, newPasswordQuestion, newPasswordAnswer);
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            return admp.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status);
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            return admp.DeleteUser(username, deleteAllRelatedData);
        }

        public override bool EnablePasswordReset
        {
            get { return admp.EnablePasswordReset; }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return admp.EnablePasswordRetrieval; }
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return admp.FindUsersByEmail(emailToMatch, pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return admp.FindUsersByName(usernameToMatch, pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return admp.GetAllUsers(pageIndex, pageSize, out totalRecords);
        }

        public override int GetNumberOfUsersOnline()
        {
            return admp.GetNumberOfUsersOnline();
        }

        public override string GetPassword(string username, string answer)
        {
            return admp.GetPassword(username, answer);
        }

        /// <summary>
        /// Both GetUser overloads return the inner provider's MembershipUser objects, so callers
        /// get directory-backed users rather than a type of this class.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            return admp.GetUser(username, userIsOnline);
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            return admp.GetUser(providerUserKey, userIsOnline);
        }

        public override string GetUserNameByEmail(string email)
        {
            return admp.GetUserNameByEmail(email);
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { return admp.MaxInvalidPasswordAttempts; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return admp.MinRequiredNonAlphanumericCharacters; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return admp.MinRequiredPasswordLength; }
        }

        public override int PasswordAttemptWindow
        {
            get { return admp.PasswordAttemptWindow; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return admp.PasswordFormat; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return admp.PasswordStrengthRegularExpression; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return admp.RequiresQuestionAndAnswer; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return admp.RequiresUniqueEmail; }
        }

        public override string ResetPassword(string username, string answer)
        {
            return admp.ResetPassword(username, answer);
        }

        public override bool UnlockUser(string userName)
        {
            return admp.UnlockUser(userName);
        }

        public override void UpdateUser(MembershipUser user)
        {
            admp.UpdateUser(user);
        }

        /// <summary>
        /// Credential checks happen entirely in the inner provider; this class adds no caching or
        /// logging around them.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            return admp.ValidateUser(username, password);
        }
    }
}
