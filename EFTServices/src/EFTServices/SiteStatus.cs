/*
 * Site state: Offline is 0 and Started is 1.
 */
namespace CaldaVel.EFTServices {
    public enum SiteStatus {
        Offline = 0,
        Started=1
    }
}
