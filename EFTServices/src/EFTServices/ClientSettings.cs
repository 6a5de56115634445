/*
 * Holds a site name, description and home folder for a client, and derives a validation status
 * from the home folder alone. The server connection members it inherits from Base are not used
 * here.
 */
using System;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTServices
{
    public class ClientSettings : Base
    {
        public enum TypesValidationUserSetting
        {
            Valid,
            HomeFolderInvalidFormat,
            HomeFolderEmpty
        };

        public String SiteName { get; set; }
        public String Description { get; set; }
        public String HomeFolder { get; set; }


        public TypesValidationUserSetting Status
        {
            get
            {
                // Null or empty gives HomeFolderEmpty; "data/in" gives HomeFolderInvalidFormat;
                // "/data/in" gives Valid, because only the leading slash is checked.
                if (String.IsNullOrEmpty(HomeFolder))
                {
                    return TypesValidationUserSetting.HomeFolderEmpty;
                }
                else if (!HomeFolder.StartsWith("/"))
                {
                    return TypesValidationUserSetting.HomeFolderInvalidFormat;
                }
                else
                {
                    return TypesValidationUserSetting.Valid;
                }
            }
        }

        public ClientSettings()
        {
        }
    }
}
