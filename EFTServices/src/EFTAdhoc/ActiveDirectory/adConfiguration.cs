/*
 * Holds the LDAP connection and query settings and runs single-entry directory searches with them.
 * A fresh instance carries defaults; LoadConfiguration then replaces them with values from
 * ActiveDirectoryExtensions settings and logs each one, masking the password. FindOne builds a
 * DirectorySearcher from whatever the fields hold at call time, binding with the stored
 * credentials only when connection settings are enabled. The search filter is mutable instance
 * state, so subclasses can change it before a search and restore it afterwards.
 */
using System;
using System.Web.Security;
using System.Security.Principal;
using System.DirectoryServices;
using CaldaVel.EFTAdhoc;
using CaldaVel.EFTAdhoc.Common;
using static CaldaVel.EFTAdhoc.Common.Configuration;

namespace CaldaVel.EFTAdhoc.ActiveDirectory
{
  public class adConfiguration
  {
      private String m_sPath;
      private AuthenticationTypes m_sAuthenticationMethod;
      private String m_sDomainAdminUser;
      private String m_sDomainAdminPass;
      private String m_sAttributes;
      private String m_sSearchFilter;
      private String m_sSenderEmailDisplayAttribute;
      private SearchScope m_sScope;
      private String m_DomainName;


      /// <summary>
      /// Defaults give a subtree search for person objects that loads four attributes, with no
      /// authentication flags and an empty domain name; Path and the admin credentials stay null
      /// until set or loaded.
      /// </summary>
      public adConfiguration()
      {
          m_sAttributes = "cn, sAMAccountName, userPrincipalName, mail";
          m_sAuthenticationMethod = AuthenticationTypes.None;
          m_sScope = SearchScope.Subtree;
          m_sSearchFilter = "(objectClass=person)";
          m_DomainName = "";
      }


      public string Path
      {
          get { return m_sPath; }
          set { m_sPath = value; }
      }

      public string DomainName
      {
          get { return m_DomainName; }
          set { m_DomainName = value; }
      }

      public string SearchFilter
      {
          get { return m_sSearchFilter; }
          set { m_sSearchFilter = value; }
      }

      public string Attributes
      {
          get { return m_sAttributes; }
          set { m_sAttributes = value; }
      }

      public AuthenticationTypes AuthenticationType
      {
          get { return m_sAuthenticationMethod; }
          set { m_sAuthenticationMethod = value; }
      }

      public string DomainAdminUser
      {
          get { return m_sDomainAdminUser; }
          set { m_sDomainAdminUser = value; }
      }

      public string DomainAdminPass
      {
          get { return m_sDomainAdminPass; }
          set { m_sDomainAdminPass = value; }
      }

      public string SenderEmailDisplayAttribute
      {
          get { return m_sSenderEmailDisplayAttribute; }
          set { m_sSenderEmailDisplayAttribute = value; }
      }

      public SearchScope Scope
      {
          get { return m_sScope; }
          set { m_sScope = value; }
      }

      /// <summary>
      /// Each setting is copied straight from configuration without checks; the scope and
      /// authentication values are parsed from their names, and the password is decoded from Base64
      /// before being stored.
      /// </summary>
      public Boolean LoadConfiguration()
      {
            GlobalFunction.Log("START -> LoadConfiguration for AD", LogLevelTypes.Events);
            
            m_sPath = ActiveDirectoryExtensions.ConnectionSetting.Path;
            GlobalFunction.Log("    m_sPath = [" + m_sPath + "]", LogLevelTypes.Info);

            m_sSearchFilter = ActiveDirectoryExtensions.QuerySetting.SearchFilter;
            GlobalFunction.Log("    m_sSearchFilter = [" + m_sSearchFilter + "]", LogLevelTypes.Info);

            m_sAttributes = ActiveDirectoryExtensions.QuerySetting.Attributes;
            GlobalFunction.Log("    m_sAttributes = [" + m_sAttributes + "]", LogLevelTypes.Info);

            // Enum.Parse is case-sensitive and throws on a name it does not know or on null, so a
            // bad Scope or AuthenticationMethod ends the load with an exception. For the flags
            // enum AuthenticationTypes, a comma-separated list such as "Secure, Sealing" is
            // combined.
            m_sScope = (SearchScope)Enum.Parse(typeof(SearchScope), ActiveDirectoryExtensions.QuerySetting.Scope);
            GlobalFunction.Log("    m_sScope = [" + m_sScope + "]", LogLevelTypes.Info);

            m_sAuthenticationMethod = (AuthenticationTypes)Enum.Parse(typeof(AuthenticationTypes), ActiveDirectoryExtensions.ConnectionSetting.AuthenticationMethod);
            GlobalFunction.Log("    m_sAuthenticationMethod = [" + m_sAuthenticationMethod + "]", LogLevelTypes.Info);
                                    
            m_sDomainAdminUser = ActiveDirectoryExtensions.ConnectionSetting.DomainAdminUser;
            GlobalFunction.Log("    m_sDomainAdminUser = [" + m_sDomainAdminUser + "]", LogLevelTypes.Verbose);

            m_sScope = (SearchScope)Enum.Parse(typeof(SearchScope), ActiveDirectoryExtensions.QuerySetting.Scope);
            GlobalFunction.Log("    m_sScope = [" + m_sScope + "]", LogLevelTypes.Info);

            m_sAuthenticationMethod = (AuthenticationTypes)Enum.Parse(typeof(AuthenticationTypes), ActiveDirectoryExtensions.ConnectionSetting.AuthenticationMethod);
            GlobalFunction.Log("    m_sAuthenticationMethod = [" + m_sAuthenticationMethod + "]", LogLevelTypes.Info);

            // Base64 text is decoded to bytes and then read as UTF-8. If decoding fails, only an
            // error is logged and the field keeps its earlier value.
            if (ActiveDirectoryExtensions.ConnectionSetting.DomainAdminPass != null)
            {
                try
                {
                    Byte[] pwd = Convert.FromBase64CharArray(ActiveDirectoryExtensions.ConnectionSetting.DomainAdminPass.ToCharArray(), 0, ActiveDirectoryExtensions.ConnectionSetting.DomainAdminPass.Length);
                    m_sDomainAdminPass = System.Text.Encoding.UTF8.GetString(pwd);
                }
                catch(FormatException)
                {
                    GlobalFunction.Log("   Base64 decoding of password from '******' failed!." + "\n", LogLevelTypes.Error);
                }
            }
            GlobalFunction.Log("    m_sDomainAdminPass = [********]", LogLevelTypes.Verbose);

            m_sSenderEmailDisplayAttribute = ActiveDirectoryExtensions.QuerySetting.SenderEmailDisplayAttribute;
            GlobalFunction.Log("    m_sSenderEmailDisplayAttribute = [" + m_sSenderEmailDisplayAttribute + "]", LogLevelTypes.Verbose);

            // Returns false only when all four of path, filter, attributes and display attribute
            // are null or empty; any single non-empty value gives true.
            if (String.IsNullOrEmpty(m_sPath) && String.IsNullOrEmpty(m_sSearchFilter) && String.IsNullOrEmpty(m_sAttributes) && String.IsNullOrEmpty(m_sSenderEmailDisplayAttribute))
            {
                GlobalFunction.Log("END -> LoadConfiguration for AD", LogLevelTypes.Events);
                return false;
            }

            GlobalFunction.Log("END -> LoadConfiguration for AD", LogLevelTypes.Events);
      	  return true;
      }

      /// <summary>
      /// Returns the first match for the current filter, or null when nothing matches; directory
      /// errors from the search propagate to the caller.
      /// </summary>
      public SearchResult FindOne()
      {
          DirectorySearcher ds = null;
          DirectoryEntry de = null;

          // When enabled, the searcher is rooted at Path and binds with the stored admin
          // credentials; otherwise it uses a default DirectorySearcher with no explicit root or
          // credentials.
          if (ActiveDirectoryExtensions.ConnectionSettingEnabled)
          {
              foreach (MembershipProvider mp in Membership.Providers)
              {
                  if (m_DomainName == mp.Name)
                  {
                      // Runs ValidateUser with the admin credentials on each provider whose name
                      // matches DomainName; the boolean result is not used, and nothing runs when
                      // DomainName matches no provider.
                      mp.ValidateUser(m_sDomainAdminUser, m_sDomainAdminPass);
                  }
              }
              
              de = new DirectoryEntry(m_sPath, m_sDomainAdminUser, m_sDomainAdminPass) { AuthenticationType = m_sAuthenticationMethod };
              ds = new DirectorySearcher(de);
          }
          else
          {
              ds = new DirectorySearcher();
          }

          ds.SearchScope = m_sScope;
          ds.Filter = m_sSearchFilter;
          // Attribute names are split on commas, trimmed, and blanks are dropped; for example "cn,
          // mail,," loads cn and mail. A null list loads nothing extra.
          foreach (String attribute in (m_sAttributes ?? "").Split(','))
          {
              if (attribute.Trim() != "") ds.PropertiesToLoad.Add(attribute.Trim());
          }

          // A using block accepts a null resource, so in the default-searcher branch de stays null
          // and only ds is disposed.
          using (de)
          using (ds)
              return ds.FindOne();
      }

      /// <summary>
      /// The given filter replaces the stored one and stays in place after the call returns.
      /// </summary>
      public SearchResult FindOne(String Filter)
      {
          m_sSearchFilter = Filter;
          return FindOne();
      }
  }
}
