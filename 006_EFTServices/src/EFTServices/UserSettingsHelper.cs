using System.Collections.Generic;

namespace CaldaVel.EFTServices {
    public static class UserSettingsHelper {

        public static List<User> GetUsers(string SiteName, string UserSetting) {
            List<User> result = new List<User>();
            return result;

        }
    }
}
