/*
 * Decides whether a user may use the system by looking them up in the LDAP directory named in the
 * configuration settings, and fills the given FenveviaWebUserInfo with profile fields and a status
 * along the way. LookupUser binds with a user name and password held in that object or, failing
 * that, with the authenticated Windows identity plus an optional service account. It then searches
 * for one user entry through a filter escaped by EscapeLdapFilterValue. Group names come from the
 * identity's SIDs or else from a configured membership attribute, and are matched against
 * semicolon-separated allow, deny and role lists.
 */
namespace Raldator.LibUtils
{
    using System;
    using System.Security.Principal;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.DirectoryServices;

    // =========================================================================
    public class LDAP
    {
        // ---------------------------------------------------------------------
        // return true if the user is allowed to use the system (ie is part of the allowed group in LDAP)
        //
        public static bool LookupUser(FenveviaWebUserInfo _WUI, WindowsIdentity _WindowsID)
        {
            FenveviaTracer.Trace(String.Format("(_WUI='{0}')", _WUI.ToString()));
            bool bAllowed = false;
            FenveviaConfigSettings cfg = new FenveviaConfigSettings();
            string sDC = cfg["DirectoryServer"];
            string sDR = cfg["DirectoryRoot"];
            // Both DirectoryServer and DirectoryRoot must be non-empty for any lookup; otherwise
            // the method returns false and leaves _WUI untouched.
            if (sDC.NotEmpty() && sDR.NotEmpty())
            {
                // LDAP is configured
                FenveviaTracer.Trace("() - using LDAP");

                string sDAU = cfg["DirectoryAccessUser"];
                string sDAP = cfg["DirectoryAccessPassword"];

                // Only a 24-character value is taken as encrypted and decrypted; a value of any
                // other length is used as the password just as written.
                if (sDAP.NotEmpty() && sDAP.Length == 24)
                {
                    try
                    {
                        sDAP = EncryptDecrypt.Decrypt(sDAP);
                    }
                    catch
                    {
                        // A decryption failure surfaces only as this message; the original
                        // exception is not kept as an inner exception.
                        throw new Exception("Unable to read DirectoryAccessPassword");
                    }
                }

                DirectoryEntry entry = null;
                try
                {
                    // A user name already in _WUI takes precedence over the Windows identity, and
                    // the bind itself uses that name with _WUI.Password.
                    if (_WUI.UserName.NotEmpty())
                    {
                        // Supplymentary user name supplied - we used this to look up the LDAP record (VERY DANGEROUS)!!!
                        FenveviaTracer.Trace("() - looking up supplied user '{0}'", _WUI.UserName);

                        // An empty or unrecognised DirectoryAuthenticationType gives
                        // AuthenticationTypes.None, as GetAuthenticationType shows.
                        var eType = GetAuthenticationType(cfg["DirectoryAuthenticationType"]);
                        entry = new DirectoryEntry(String.Format("LDAP://{0}/{1}", sDC, sDR), _WUI.UserName, _WUI.Password, eType);
                        // This clears only the local parameter, not the caller's variable; it
                        // makes the group step below fall back to the membership attribute.
                        _WindowsID = null;  // the Windows identity is not this user's: its groups are not his
                    }
                    else
                    {
                        // Otherwise we determine who the user is from the supplied Windows ID (HIGHLY PREFERABLE)
                        if (_WindowsID != null && _WindowsID.IsAuthenticated)
                        {
                            FenveviaTracer.Trace("() - looking up determined user '{0}'", _WindowsID.Name);
                            // The domain part of a DOMAIN\name identity is dropped, so
                            // _WUI.UserName holds the bare account name that the search filter
                            // compares.
                            _WUI.UserName = _WindowsID.Name.Right('\\', false);

                            if (sDAU.NotEmpty())
                            {
                                // Without a DirectoryAccessUser the entry stays null, and the
                                // searcher below runs with the process's own credentials.
                                entry = new DirectoryEntry(String.Format("LDAP://{0}/{1}", sDC, sDR), sDAU, sDAP);
                            }
                        }
                        else
                        {
                            // Reached with no supplied name and no authenticated identity; the
                            // exception passes out through the finally block, which has no entry
                            // to close.
                            throw new Exception(String.Format("() - User: [{0}], Windows ID: [{1}]. We have nothing to connect with", _WUI.UserName, _WindowsID != null ? _WindowsID.Name : ""));
                        }
                    }

                    // A null entry gives a searcher rooted at the current domain's default, not at
                    // DirectoryServer/DirectoryRoot.
                    DirectorySearcher searcher = entry != null ? new DirectorySearcher(entry) : new DirectorySearcher();
                    try
                    {
                        string sObjectQuery = cfg["DirectoryUserObjectSearch"];
                        string sUserNameAttribute = cfg["DirectoryUserNameAttribute"];
                        string sMemberOfAttribute = cfg["DirectoryGroupMembershipAttribute"];
                        // Defaults match user objects by sAMAccountName.
                        if (sObjectQuery.IsEmpty())
                            sObjectQuery = "objectClass=user";
                        if (sUserNameAttribute.IsEmpty())
                            sUserNameAttribute = "sAMAccountName";

                        // With the defaults and user name j(smith this gives
                        // (&(objectClass=user)(sAMAccountName=j\28smith)). Only the name is
                        // escaped; the two configured parts go in as written.
                        searcher.Filter = String.Format("(&({0})({1}={2}))", sObjectQuery, sUserNameAttribute, EscapeLdapFilterValue(_WUI.UserName));
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.PropertiesToLoad.Add(@"distinguishedName");
                        searcher.PropertiesToLoad.Add(@"givenName");
                        searcher.PropertiesToLoad.Add(@"sn");
                        searcher.PropertiesToLoad.Add(@"mail");
                        searcher.PropertiesToLoad.Add(@"telephoneNumber");
                        searcher.PropertiesToLoad.Add(@"mobile");
                        searcher.PropertiesToLoad.Add(@"description");
                        // The membership attribute is requested only when configured; the group
                        // fallback below reads it from this search result.
                        if (sMemberOfAttribute.NotEmpty())
                            searcher.PropertiesToLoad.Add(sMemberOfAttribute);

                        // FindOne returns the first match in the subtree. A missing user throws,
                        // so a false result means either that LDAP is unconfigured or that the
                        // group rules refused the user.
                        SearchResult sr = searcher.FindOne();
                        if (sr == null)
                            throw new Exception(String.Format("Username was not found in LDAP", _WUI.UserName));

                        FenveviaTracer.Trace("() - user '{0}' found in LDAP", _WUI.UserName);

                        // Each attribute is copied only when present, and only its first value;
                        // the fields for absent attributes keep whatever they held before.
                        if (sr.Properties.Contains(@"distinguishedName"))
                            _WUI.DistinguishedName = sr.Properties[@"distinguishedName"][0].ToString();
                        if (sr.Properties.Contains(@"givenName"))
                            _WUI.FirstName = sr.Properties[@"givenName"][0].ToString();
                        if (sr.Properties.Contains(@"sn"))
                            _WUI.LastName = sr.Properties[@"sn"][0].ToString();
                        if (sr.Properties.Contains(@"mail"))
                            _WUI.Email = sr.Properties[@"mail"][0].ToString();
                        if (sr.Properties.Contains(@"telephoneNumber"))
                            _WUI.Telephone = sr.Properties[@"telephoneNumber"][0].ToString();
                        if (sr.Properties.Contains(@"mobile"))
                            _WUI.Mobile = sr.Properties[@"mobile"][0].ToString();
                        if (sr.Properties.Contains(@"description"))
                            _WUI.JobTitle = sr.Properties[@"description"][0].ToString();

                        // Check user group memberships.
                        // Create the list of group names we belong to. System.Security.Principal.WindowsIdentity.Groups gives a list of Sid's.
                        List<string> MemberOfGroups = new List<string>();
                        // Map the sid to group names and append the groups to our base list..

                        IEnumerable<IdentityReference> WindowsGroups;
                        // Identity groups are read only on the Windows-identity path, since the
                        // supplied-user path nulled _WindowsID.
                        try { WindowsGroups = _WindowsID != null ? _WindowsID.Groups : new IdentityReference[0]; }
                        catch (NotImplementedException) { WindowsGroups = new IdentityReference[0]; } // Mono has no group list for a Windows identity
                        // Each SID is bound as <SID=...> on port 389 of the directory server, with
                        // the process's credentials, to read the group's cn; a SID that fails to
                        // resolve is skipped.
                        foreach (IdentityReference sid in WindowsGroups)
                        {
                            try
                            {
                                // Bind to the group object with the sid of our group.
                                DirectoryEntry e = new DirectoryEntry(String.Format("LDAP://{0}:389/<SID={1}>", sDC, sid.Value));
                                // Get the name of the group
                                string group = e.Properties["cn"].Value.ToString();
                                // Add the name to the list.
                                MemberOfGroups.Add(group);
                            }
                            catch
                            {
                                // Just ignore all errors
                            }
                        }
                        // This runs only when the SID step produced no names at all. For example,
                        // a value of CN=Sales,OU=Groups,DC=corp adds Sales.
                        if (MemberOfGroups.Count == 0 && sMemberOfAttribute.NotEmpty() && sr.Properties.Contains(sMemberOfAttribute))
                            foreach (object group in sr.Properties[sMemberOfAttribute])   // no groups from the identity (a supplied user, or Mono): the search result's, for a DN its first RDN value
                                MemberOfGroups.Add(group.ToString().Left(',').Right('=', true));

                        FenveviaTracer.Trace("() - User is MemberOfGroups '{0}'", String.Join(",", MemberOfGroups.ToArray()));
                        {
                            string sAllowedUsersGroup = cfg["DirectoryAllowedUsersGroup"];
                            // A DirectoryAllowedUsersGroup of * admits every user found; otherwise
                            // one listed group the user belongs to is enough.
                            if (sAllowedUsersGroup.Is("*") || Utils.StringListContainsOneOf(MemberOfGroups, sAllowedUsersGroup, ';'))
                            {
                                FenveviaTracer.Trace("() - user is member of allowed group");
                                _WUI.StatusID = DbaseUtils.UserStatus.User;
                                bAllowed = true;
                            }

                            {
                                string sNOT_AllowedUsersGroup = cfg["DirectoryNotAllowedUsersGroup"];
                                // The deny list is checked after the allow list, so a user in both
                                // lists is refused.
                                if (Utils.StringListContainsOneOf(MemberOfGroups, sNOT_AllowedUsersGroup, ';'))
                                {
                                    FenveviaTracer.Trace("() - user is member of NOT allowed group");
                                    bAllowed = false;
                                }

                                {
                                    string sAdministratorsGroup = cfg["DirectoryAdministratorsGroup"];
                                    // The role checks run in this order and each match overwrites
                                    // StatusID, so the last matching group wins: SuperAdmin over
                                    // PrintOperator over Administrator over User. They run whether
                                    // or not the user was allowed, and only the return value
                                    // carries that decision.
                                    if (Utils.StringListContainsOneOf(MemberOfGroups, sAdministratorsGroup, ';'))
                                    {
                                        _WUI.StatusID = DbaseUtils.UserStatus.Administrator;
                                    }

                                    {
                                        string sPrintOperatorsGroup = cfg["DirectoryPrintOperatorsGroup"];
                                        if (Utils.StringListContainsOneOf(MemberOfGroups, sPrintOperatorsGroup, ';'))
                                        {
                                            _WUI.StatusID = DbaseUtils.UserStatus.PrintOperator;
                                        }

                                        {
                                            string sSystemAdministratorsGroup = cfg["DirectorySystemAdministratorsGroup"];
                                            if (Utils.StringListContainsOneOf(MemberOfGroups, sSystemAdministratorsGroup, ';'))
                                            {
                                                _WUI.StatusID = DbaseUtils.UserStatus.SuperAdmin;
                                            }

                                            // Every user who is found gets a fresh random password
                                            // that replaces any supplied one. The remainder keeps
                                            // the number within 0..99999998; for example,
                                            // 123456789 gives ldap23456790.
                                            byte[] abRandom = new byte[4];
                                            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                                            {
                                                rng.GetBytes(abRandom);
                                            }
                                            _WUI.Password = "ldap" + (BitConverter.ToUInt32(abRandom, 0) % 99999999).ToString();
                                            // Every user found is given organisation 1.
                                            _WUI.OrganisationID = 1;
                                        }
                                    }
                                }

                            }
                        }
                    }
                    finally
                    {
                        if (searcher != null)
                            try { searcher.Dispose(); } catch (NullReferenceException) { } // Mono: the LDAP connection can race its own reader thread on disconnect
                    }
                }
                finally
                {
                    // The inner finally has already disposed the searcher by this point, so the
                    // entry it was built on is closed last.
                    if (entry != null)
                    {
                        entry.Close();
                        entry.Dispose();
                    }
                }
            }
            else
            {
                // LDAP not configured
                FenveviaTracer.Trace("() - LDAP not configured");
            }
            return bAllowed;
        }

        // ---------------------------------------------------------------------
        private static string EscapeLdapFilterValue(string _sValue)
        {
            // A null value is returned unchanged.
            if (_sValue == null)
                return _sValue;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in _sValue)
            {
                // Backslash, *, (, ) and NUL are written as a backslash and two hex digits, so a
                // name cannot add filter terms or wildcards; for example, a*b becomes a\2ab.
                switch (ch)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        protected static AuthenticationTypes GetAuthenticationType(string _sType)
        {
            
            // Names are matched exactly and case-sensitively. Signing and Sealing also set Secure,
            // and any other value, including null, falls through to None.
            switch (_sType)
            {
                case "Secure":
                    return AuthenticationTypes.Secure;
                    
                case "Encryption":
                    return AuthenticationTypes.Encryption;
                    
                case "ReadonlyServer":
                    return AuthenticationTypes.ReadonlyServer;
                    
                case "SecureSocketsLayer":
                    return AuthenticationTypes.Encryption;
                    
                case "Signing":
                    return AuthenticationTypes.Secure | AuthenticationTypes.Signing;
                    
                case "Sealing":
                    return AuthenticationTypes.Secure | AuthenticationTypes.Sealing;
                    
            }
            return AuthenticationTypes.None;
        }
    }
    // =========================================================================
}
