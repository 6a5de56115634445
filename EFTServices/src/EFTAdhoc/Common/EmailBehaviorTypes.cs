/*
 * Numeric codes for how usernames and passwords are emailed, or single-click authentication
 * instead.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum EmailBehaviorTypes{
        Default = 0,
        UsernameAndPasswordInOneEmailToRecipient = 1,
        UsernameAndPasswordInSeperateEmailsToRecipient = 2, 
        UsernameAndPasswordInSeperateEmailsToSender = 3,
        UsernameToRecipientAndPasswordToSender = 4,
        SingleClickAuthentication = 5
    }
}
