/*
 * Looks up attributes and group memberships of a user in the directory, building on
 * adConfiguration's search. The stored SearchFilter is treated as a template: its %USER.LOGIN%
 * placeholder is filled with the escaped login name, FindOne runs, and the template is put back
 * afterwards. Group checks read the memberOf values and compare either the full distinguished name
 * or its first relative name. Configuration must be loaded, or set, before a search so that the
 * template and connection fields hold values.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.DirectoryServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTAdhoc.ActiveDirectory
{
    public class adUser : adConfiguration
    {
        /// <summary>
        /// Returns every value of the named attribute for the user as strings. An empty identity
        /// name, no match, or a missing attribute each give an empty list.
        /// </summary>
        public List<string> GetUserProperties(IIdentity UserIdentity, string Property)
        {
            List<String> lProperties = new List<String>();

            if (UserIdentity.Name != "")
            {
                String sUsername = RemoveDomainFromUsername(UserIdentity.Name);
                String SearchString = SearchFilter.Replace("%USER.LOGIN%", EscapeLdapFilterValue(sUsername));
                // The template is saved and restored in finally, so later calls still see the
                // placeholder even when FindOne throws.
                String SearchTemplate = SearchFilter;
                SearchFilter = SearchString;
                SearchResult searchresult;
                try
                {
                    searchresult = FindOne();
                }
                finally
                {
                    SearchFilter = SearchTemplate;
                }
                // A SearchResult's Properties collection is keyed by attribute name; only values
                // of the requested attribute are copied, in directory order.
                if (searchresult != null && searchresult.Properties[Property] != null)
                {
                    for (Int32 i = 0; i < searchresult.Properties[Property].Count; i++)
                    {
                        lProperties.Add(searchresult.Properties[Property][i].ToString());
                    }
                }
            }
            return lProperties;
        }

        public List<string> GetUserProperties(String loginName, string Property)
        {
            return GetUserProperties(new GenericIdentity(loginName), Property);
        }

        /// <summary>
        /// Gives the first value of a possibly multi-valued attribute, or an empty string when the
        /// name is empty or the attribute has no values.
        /// </summary>
        public string GetUserProperty(IIdentity UserIdentity, string Property)
        {
            if (UserIdentity.Name != "")
            {
                List<String> lProperties = GetUserProperties(UserIdentity, Property);
                if (lProperties.Count > 0)
                {
                    return lProperties[0];
                }
                return "";
            }
            return "";
        }

        public string GetUserProperty(String loginName, String Property)
        {
            return GetUserProperty(new GenericIdentity(loginName), Property);
        }
        
        public  Boolean IsUserMemberOfGroup(String strLoggedInUser, String groupName)
        {
            groupName = groupName.Trim();
            strLoggedInUser = strLoggedInUser.Trim();
            strLoggedInUser = RemoveDomainFromUsername(strLoggedInUser);

            List<String> lGroupList = new List<string>();

            GlobalFunction.Log("START -> IsUserMemberOfGroup from AD", LogLevelTypes.Events);
           
			GlobalFunction.Log("    [" + strLoggedInUser + "] User logged in ", LogLevelTypes.Info);
			GlobalFunction.Log("    [" + groupName + "] groupName ", LogLevelTypes.Info);
            
            lGroupList = this.GetUserProperties(strLoggedInUser, "memberOf");

            if (lGroupList.Count > 0)
            {
                foreach (string sGroup in lGroupList)
                {
                    // A group matches either on its full DN or on the text after the first '=' in
                    // the first comma segment. For "CN=Admins,OU=Groups,DC=corp" the first '=' is
                    // at index 2, so the segment "CN=Admins" yields "Admins". Comparison is
                    // case-sensitive.
                    if (sGroup == groupName || sGroup.Split(',')[0].Substring(sGroup.IndexOf('=') + 1) == groupName)
                    {
                        return true;
                    }
                }
                return false;
            }            
            return false;
        }

        public List<string> GetUserMemberOfGroup(string strLoggedInUser)
        {
            List<String> lGroup = new List<string>();
            List<String> groupList = GetUserProperties(strLoggedInUser, "memberOf");

            foreach (String str in groupList)
            {
                // For "CN=Admins,OU=Groups" the first segment becomes "Admins"; values without
                // "CN=" are kept whole.
                if (str.Contains("CN="))
                {
                    lGroup.Add(str.Split(',')[0].Replace("CN=", ""));
                }
                else
                {
                    lGroup.Add(str);
                }
            }

            return lGroup;
        }

        public string RemoveDomainFromUsername(string usernameWithDomain)
        {
            Int32 i = usernameWithDomain.IndexOf(@"\");
            if (i > 0)
            {
                usernameWithDomain = usernameWithDomain.Remove(0, i + 1);
            }

            return usernameWithDomain;
        }

        public string RemoveUsernameFromDomain(string usernameWithDomain)
        {
            Int32 i = usernameWithDomain.IndexOf(@"\");
            if (i > 0)
            {
                usernameWithDomain = usernameWithDomain.Remove(i);
            }

            return usernameWithDomain;
        }

        /// <summary>
        /// Checks through a new adUser loaded from configuration rather than this instance's
        /// fields. It returns true on the first group that matches, and false for an empty array.
        /// </summary>
        public Boolean IsUserMemberOf(String UserName, String[] GroupNames)
        {
            adUser adu = new adUser();
            adu.LoadConfiguration();

            for (Int32 i = 0; i < GroupNames.Length; i++)
            {
                if (adu.IsUserMemberOfGroup(UserName, GroupNames[i].Trim()) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backslash, asterisk, parentheses and NUL are written as a backslash plus two hex digits,
        /// so "a*b" becomes "a\2ab" and matches literally inside the filter. Null is returned as
        /// null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
