/*
 * Expands a settings template into user details by reading its user names and then fetching each
 * user's detail in the same order.
 */
using System.Collections.Generic;

namespace CaldaVel.EFTServices {
    public static class UserSettingsHelper {

        public static List<User> GetUsers(string SiteName, string UserSetting) {
            List<User> result = new UserTemplate(SiteName, UserSetting).GetUserNames().ConvertAll(name => UserHelper.GetDetail(SiteName, name));
            return result;

        }
    }
}
