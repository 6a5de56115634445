/*
 * Logging levels, from None at 0 up to Internal at 5.
 */
namespace CaldaVel.EFTAdhoc.Common{
    public enum LogLevelTypes{
        None=0,
        Error,
        Events,
        Info,
        Verbose,
        Internal
    }
}
