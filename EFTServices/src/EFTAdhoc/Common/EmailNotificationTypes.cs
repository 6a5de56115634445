/*
 * Two numeric notification codes, for receiving files and for uploading files.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum EmailNotificationTypes{
        RecipientReceiveFiles = 1,
        RecipientUploadFiles = 2
    }
}
