/*
 * Three email formats: HTML, plain text, or the auto format, numbered 0 to 2.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum EmailTemplateTypes{        
        HTML,
        PlainText,
        EmailTemplateFormatAuto
    }
}
