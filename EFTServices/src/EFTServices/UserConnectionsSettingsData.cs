/*
 * Per-protocol flags for a user, held as EFTAdvBool values rather than plain booleans.
 */
namespace CaldaVel.EFTServices {
   public struct UserConnectionsSettingsData {

        public EFTAdvBool HTTP;
        public EFTAdvBool HTTPS;
        public EFTAdvBool FTP;
        public EFTAdvBool SFTP;
        public EFTAdvBool FTPS;
        public EFTAdvBool WTC;
   }
}
