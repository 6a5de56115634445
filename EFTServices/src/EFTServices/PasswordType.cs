/*
 * Password kind codes with explicit numbers, from Regular at 0 to Literal at 6.
 */
namespace CaldaVel.EFTServices {
    public enum PasswordType {
        Regular=0, 
        Anonymousw = 1,
        AnonymousEmail=2,
        OTPMD4=3,
        OTPMD5=5,
        Literal=6        
    }
}
