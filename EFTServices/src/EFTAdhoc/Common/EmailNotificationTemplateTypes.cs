/*
 * Numeric codes for four email templates: username, password, both, or single-click.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum EmailNotificationTemplateTypes{
        UsernameMessageTemplate = 1,
        PasswordMessageTemplate = 2,
        UsernamePasswordTemplate = 3,
        SingleClickAuthMessageTemplate = 4
    }
}
