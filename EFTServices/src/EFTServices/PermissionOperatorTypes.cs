/*
 * Logical operators for combining permissions, numbered 0 to 4 in declared order.
 */
namespace CaldaVel.EFTServices {
    public enum PermissionOperatorTypes{
         OR,
         AND,
         NOR,
         NAND,
         XOR         
    }
}
