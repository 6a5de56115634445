/*
 * Authentication back-end identifiers numbered 0 to 3, including ODBC and LDAP.
 */
namespace CaldaVel.EFTServices {
    public enum AuthenticationManagerIdentifierTypes {
        CaldaVelEFTServer = 0,
        NTLMActiveDirectory = 1,
        ODBC = 2,
        LDAP = 3
    }
}
