/*
 * Server connection state: Disconnected is 0, and Connected follows as 1.
 */
namespace CaldaVel.EFTServices {
    public enum ServerStateTypes {
        Disconnected=0,
        Connected
        
    }
}
