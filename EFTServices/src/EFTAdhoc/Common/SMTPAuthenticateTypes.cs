/*
 * SMTP authentication modes, from Anonymous at 0 to PreAuthenticate at 3.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum SMTPAuthenticateTypes{
        Anonymous=0,
        BasicDigest=1,
        NTLMChallenge=2,
        PreAuthenticate=3
    }
}
