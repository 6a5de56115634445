/*
 * Transfer and proxy protocol codes: file-system copy is -1, and FTP and the others start at 0.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum ProtocolTypes{
        FILECOPY = -1,//file system
        FTP = 0, 
        FTPS_IMPLICIT = 1, 
        FTPS_EXPLICIT = 2, 
        SFTP2 = 3, 
        HTTP = 4,
        HTTPS = 5,
        SOCKS4 = 6,
        SOCKS5 = 7,
        FTPS_AUTH_TLS=8
    }
}
