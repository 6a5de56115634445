/*
 * Plain on/off flags for each protocol of a settings template, all false by default.
 */
namespace CaldaVel.EFTServices {
    public struct TemplateConnectionsSettingsData {
        public bool HTTP;
        public bool HTTPS;
        public bool FTP;
        public bool SFTP;
        public bool FTPS;
        public bool WTC;
    }
}
