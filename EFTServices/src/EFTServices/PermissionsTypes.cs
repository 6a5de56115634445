/*
 * File and directory permission kinds, numbered 0 to 10 in declared order, from FileUpload to
 * DirShowReadOnly.
 */
namespace CaldaVel.EFTServices {
    public enum PermissionsTypes{
        FileUpload,
        FileDownload,
        FileAppend,
        FileDelete,
        FileRename,
        DirShowInList,
        DirCreate,
        DirDelete,
        DirList,
        DirShowHidden,
        DirShowReadOnly       
    }
}
