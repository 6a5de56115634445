/*
 * Contract for supplying a configuration string and a password-encryption flag.
 */
namespace CaldaVel.EFTServices {
    public interface IAuthenticationManagerDatabaseConfiguration {
        string GetConfigurationString();
        bool useEncryptPasswords();
    }
}
