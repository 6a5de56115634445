/*
 * Declares a plain value struct that carries one user's name, password, home folder, full name and
 * email, with no behaviour of its own.
 */
using System.Data.Odbc;
using CaldaVel.EFTAdhoc.Common;
using SFTPCOMINTERFACELib;
using CaldaVel.EFTServices;
namespace CaldaVel.EFTAdhoc.Services
{
    public struct EFTUSERINFO
    {
        public string strUserName;
        public string strPassword;
        public string strHomeFolder;
        public string FullName;
        public string Email;
    }
};
