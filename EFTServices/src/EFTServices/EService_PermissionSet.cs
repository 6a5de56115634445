/*
 * Plain data holder implementing the server library's IPermission interface with auto-properties.
 * Site.SetPermissions hands Folder and Client to the server to get a blank permission, then copies
 * the eleven File and Dir flags onto it.
 */
namespace CaldaVel.EFTServices
{
    public class PermissionSet: SFTPCOMINTERFACELib.IPermission
    {
        public string Client
        {
            get;
            set;
        }

        public string Folder
        {
            get;
            set;
        }        

        public string InheritedFrom
        {
            get;
            set;
        }

        public bool DirCreate
        {
            get;
            set;
        }

        public bool DirDelete
        {
            get;
            set;
        }

        public bool DirList
        {
            get;
            set;
        }

        public bool DirShowHidden
        {
            get;
            set;
        }

        public bool DirShowInList
        {
            get;
            set;
        }

        public bool DirShowReadOnly
        {
            get;
            set;
        }

        public bool FileAppend
        {
            get;
            set;
        }

        public bool FileDelete
        {
            get;
            set;
        }

        public bool FileDownload
        {
            get;
            set;
        }

        public bool FileRename
        {
            get;
            set;
        }

        public bool FileUpload
        {
            get;
            set;
        }

        /// <summary>
        /// IsGroup, IsInherited and InheritedFrom are not read by Site.SetPermissions.
        /// </summary>
        public bool IsGroup
        {
            get;
            set;
        }

        public bool IsInherited
        {
            get;
            set;
        }
        

        /// <summary>
        /// Leaves every flag false and every string null until the caller sets them.
        /// </summary>
        public PermissionSet()
        {
        }
    }
}
