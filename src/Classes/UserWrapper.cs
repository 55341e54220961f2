/*
 * Manages Windows user accounts and groups, either on one computer through the WinNT directory
 * provider or in a domain through LDAP, a choice fixed by the constructor used. Apart from
 * Dispose, each public method checks IsServerOnDomain and forwards to a domain or workgroup
 * variant. These variants read and write DirectoryEntry objects reached from userDirectory and
 * turn most failures into the program's validation, security or Win32 exception types. Account
 * state lives in a flags attribute whose name is looked up on each entry, and on a domain also in
 * access rules that decide whether the user may change the password. Password checks and profile
 * creation use native logon calls that share the hToken and hProfile fields, so each logon has to
 * be followed by LogoffUser before the next, and users come back as UserObject instances built
 * from string property dictionaries.
 */
namespace Melnozo.Win.Core.Classes
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.DirectoryServices;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;

    using Melnozo.Win.Core.Extensions;

    /// <summary>
    /// An instance holds one directory root and, between a logon and LogoffUser, one native token
    /// and profile handle in fields, so two logons on one instance must not overlap, as the second
    /// overwrites hToken.
    /// </summary>
    public sealed class UserWrapper : IDisposable
    {
        /// <summary>
        /// Object type of the extended-right access rules that GetDomainUserCanNotChangePassword
        /// reads and SetDomainUserCanNotChangePassword writes; both build and compare rules with
        /// this value, so it has to be the same for both.
        /// </summary>
        private Guid canNotChangePasswordGuid = new Guid("{AB721A53-1E2F-11D0-9819-00AA0040529B}");

        #region Constants

        /// <summary>
        /// Local group every new or edited workgroup user is added to after the requested group; a
        /// failure there is thrown.
        /// </summary>
        readonly string GROUP_LOCAL_USERS = "Users";

        /// <summary>
        /// Domain group every new or edited domain user is added to after the requested group; a
        /// failure there is only written to the console.
        /// </summary>
        readonly string GROUP_DOMAIN_USERS = "Domain Users";

        /// <summary>
        /// Class name passed to Children.Find and to the directory search; GetDomainDirectoryObject
        /// also compares against it to search groups by cn instead of sAMAccountName.
        /// </summary>
        readonly string OBJECT_GROUP = "Group";

        /// <summary>
        /// Class name for users; the workgroup member listing compares a member's SchemaClassName
        /// with it case-sensitively, the domain listing ignoring case.
        /// </summary>
        readonly string OBJECT_USER = "User";

        readonly string ACTION_GET = "get";

        /// <summary>
        /// Name of the Put method, invoked with an attribute name and value on workgroup entries;
        /// the value is saved only by the CommitChanges that follows.
        /// </summary>
        readonly string ACTION_PUT = "put";

        /// <summary>
        /// Group method invoked with the member's ADsPath to add it; the group's CommitChanges
        /// follows it.
        /// </summary>
        readonly string ACTION_ADD = "Add";

        /// <summary>
        /// Group method whose result is enumerated, each item being wrapped in a new DirectoryEntry
        /// to read its name and class.
        /// </summary>
        readonly string ACTION_GET_MEMBERS = "Members";

        /// <summary>
        /// User method invoked with the new password as its only argument; a rejected password
        /// surfaces as TargetInvocationException, which the callers turn into the password policy
        /// SecurityException.
        /// </summary>
        readonly string ACTION_SET_PASSWORD = "SetPassword";

        /// <summary>
        /// Dictionary key for the workgroup user name, also used for the placeholder dictionary
        /// built when a user does not exist.
        /// </summary>
        readonly string ATTRIBUTE_NAME = "Name";

        readonly string ATTRIBUTE_FULL_NAME = "FullName";

        readonly string ATTRIBUTE_DESCRIPTION = "Description";

        /// <summary>
        /// Dictionary key the load methods add for the group passed in; it is not read from the
        /// directory.
        /// </summary>
        readonly string ATTRIBUTE_GROUP = "GroupName";

        /// <summary>
        /// Computed key in workgroup loads, holding "True" or "False" from the disable bit, later
        /// parsed by UserObject.
        /// </summary>
        readonly string ATTRIBUTE_ENABLED = "Enabled";

        /// <summary>
        /// Workgroup attribute whose mere presence is taken as proof that a profile exists.
        /// </summary>
        readonly string ATTRIBUTE_LAST_LOGIN = "LastLogin";

        /// <summary>
        /// Computed key holding the bool text of the profile test.
        /// </summary>
        readonly string ATTRIBUTE_PROFILE_EXISTS = "ProfileExists";

        /// <summary>
        /// Computed key holding the bool text of the can-not-change-password test, read again by
        /// the password change methods to refuse a change.
        /// </summary>
        readonly string ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD = "CanNotChangePassword";

        /// <summary>
        /// The four flag attribute spellings below are tried in this order by
        /// GetUserFlagsAttribute, and the first one present on the entry is used.
        /// </summary>
        readonly string ATTRIBUTE_USER_FLAGS = "userFlags";

        readonly string ATTRIBUTE_USER_FLAGS_PASCAL_CASE = "UserFlags";

        readonly string ATTRIBUTE_USER_ACCOUNT_CONTROL = "userAccountControl";

        readonly string ATTRIBUTE_USER_ACCOUNT_CONTROL_PASCAL_CASE = "UserAccountControl";

        /// <summary>
        /// Relative name attribute: new domain objects are named "cn=&lt;name&gt;" and groups are
        /// searched on it.
        /// </summary>
        readonly string ATTRIBUTE_CHILD_NAME = "cn";

        /// <summary>
        /// This and sn are filled from the display name as split by GetFirstName and GetLastName.
        /// </summary>
        readonly string ATTRIBUTE_FIRST_NAME = "givenName";

        readonly string ATTRIBUTE_LAST_NAME = "sn";

        readonly string ATTRIBUTE_DISPLAY_NAME = "displayName";

        /// <summary>
        /// Key for domain user searches and for the domain member listing, and the Name of a domain
        /// UserObject.
        /// </summary>
        readonly string ATTRIBUTE_SAM_NAME = "sAMAccountName";

        /// <summary>
        /// Written with the bare username, without any domain suffix.
        /// </summary>
        readonly string ATTRIBUTE_PRINCIPAL_NAME = "userPrincipalName";

        /// <summary>
        /// Lower-case description read into the domain UserObject; writes use the Description key,
        /// and LDAP attribute names ignore case.
        /// </summary>
        readonly string ATTRIBUTE_DOMAIN_DESCRIPTION = "description";

        /// <summary>
        /// Same name as ATTRIBUTE_USER_ACCOUNT_CONTROL_PASCAL_CASE. It serves as the write target for
        /// AccountStatus and as the key for the computed active state in domain loads.
        /// </summary>
        readonly string ATTRIBUTE_IS_ACTIVE = "UserAccountControl";

        /// <summary>
        /// Domain attribute whose presence is taken as proof that a profile exists.
        /// </summary>
        readonly string ATTRIBUTE_LAST_LOGON = "lastLogon";

        /// <summary>
        /// Compared with StartsWith against a COMException message to tell a password policy
        /// refusal from other save errors, so only a message beginning with exactly this text maps
        /// to the policy exception.
        /// </summary>
        readonly string PASSWORD_POLICY_ERROR_DETECTION_PHRASE = "The password does not meet the password policy requirements.";

        /// <summary>
        /// The messages below are passed to the program's exception types; those with {0} are
        /// filled with the username through string.Format.
        /// </summary>
        readonly string WINDOWS_GROUP_LIST_EXCEPTION_MSG = "Error occured while listing groups from server.";

        readonly string WINDOWS_GROUP_GET_EXCEPTION_MSG = "Error occured while fetching group from server.";

        readonly string WINDOWS_GROUP_ENSURE_EXCEPTION_MSG = "Error occured while ensuring groups in server.";

        readonly string WINDOWS_USER_LIST_EXCEPTION_MSG = "Error occured while listing users from server.";

        readonly string WINDOWS_USER_LOAD_OBJECT_EXCEPTION_MSG = "Error occured while loading user object from server.";

        readonly string WINDOWS_USER_LOAD_PROPS_EXCEPTION_MSG = "Error occured while loading user properties from server.";

        readonly string WINDOWS_USER_EXISTS_EXCEPTION_MSG = "Error occured while checking user existence in server.";

        readonly string WINDOWS_USER_SAVE_EXCEPTION_MSG = "Error occured while saving user to server.";

        readonly string WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG = "User password does not meet Windows password policy requirements.";

        readonly string WINDOWS_USER_PASSWORD_DID_NOT_MATCH_EXCEPTION_MSG = "User credentials did not match.";

        readonly string WINDOWS_USER_CAN_NOT_CHANGE_PASSWORD_EXCEPTION_MSG = "User is not allowed to change the password.";

        readonly string WINDOWS_USER_CHECK_PASSWORD_EXCEPTION_MSG = "Error occured while checking user password in server.";

        readonly string WINDOWS_USER_CHANGE_PASSWORD_EXCEPTION_MSG = "Error occured while changing user password in server.";

        readonly string WINDOWS_USER_ALREADY_EXISTS_VALIDATION_MSG = "User \"{0}\" already exists in server.";

        readonly string WINDOWS_USER_DOES_NOT_EXIST_VALIDATION_MSG = "User \"{0}\" does not exist in server.";

        readonly string WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG = "Error occured while adding user to group.";

        readonly string WINDOWS_USER_PROFILE_CREATE_EXCEPTION_MSG = "Error occured while creating user profile.";

        readonly string WINDOWS_USER_LOGIN_EXCEPTION_MSG = "User \"{0}\" could not log in to server.";

        readonly string WINDOWS_USER_TOKEN_LOAD_EXCEPTION_MSG = "User \"{0}\" token could not be loaded.";

        readonly string WINDOWS_USER_IS_NOT_LOGGED_IN_EXCEPTION_MSG = "User \"{0}\" is not logged in currently.";

        readonly string WINDOWS_USER_PROFILE_LOAD_EXCEPTION_MSG = "User \"{0}\" profile could not be loaded.";

        readonly string WINDOWS_USER_LOGOUT_EXCEPTION_MSG = "User \"{0}\" could not log out of server.";

        #endregion

        #region Enumeration

        /// <summary>
        /// Bit values of the account flags.
        /// </summary>
        public enum AccountOptions
        {
            /// <summary>
            /// Values are single bits: 0x0200 is 512 and 0x10000 is 65536, so a stored flags value
            /// such as 66050 reads as 65536 + 512 + 2.
            /// </summary>
            UF_TEMP_DUPLICATE_ACCOUNT = 0x0100,
            UF_NORMAL_ACCOUNT = 0x0200,
            UF_INTERDOMAIN_TRUST_ACCOUNT = 0x0800,
            UF_WORKSTATION_TRUST_ACCOUNT = 0x1000,
            UF_SERVER_TRUST_ACCOUNT = 0x2000,
            UF_PASSWD_NEVER_EXPIRES = 0x10000,

            UF_SCRIPT = 0x0001,
            /// <summary>
            /// GetUserFlag reads only this bit, UF_PASSWD_CANT_CHANGE and UF_PASSWD_NEVER_EXPIRES;
            /// any other option passed to it yields true.
            /// </summary>
            UF_ACCOUNT_DISABLE = 0x0002,
            UF_HOMEDIR_REQUIRED = 0x0008,
            /// <summary>
            /// Included in both AccountStatus values and cleared by the domain add and edit methods
            /// before they write their flags back.
            /// </summary>
            UF_PASSWD_NOT_REQD = 0x0020,
            UF_PASSWD_CANT_CHANGE = 0x0040,
            UF_ACCOUNT_LOCKED = 0x0010,
            UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080
        }

        /// <summary>
        /// These are whole flag values, written through ATTRIBUTE_IS_ACTIVE, not bits to OR in.
        /// PASSWD_NOT_REQD lets a new domain account be stored before its password is set; the
        /// domain add and edit methods clear it once the account has one.
        /// </summary>
        public enum AccountStatus
        {
            Enable = 544, // NORMAL_ACCOUNT + PASSWD_NOT_REQD
            Disable = 546 // NORMAL_ACCOUNT + PASSWD_NOT_REQD + DISABLE
        }

        #endregion

        /// <summary>
        /// Primary token from the last LogonUser call, or zero when none is held; LoadUserProfile
        /// needs it and LogoffUser closes and zeroes it.
        /// </summary>
        private IntPtr hToken = IntPtr.Zero;

        /// <summary>
        /// Profile handle from LoadUserProfile, or zero; LogoffUser unloads it only while hToken is
        /// also set.
        /// </summary>
        private IntPtr hProfile = IntPtr.Zero;

        /// <summary>
        /// Set by the first Dispose so later calls do nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Root of all lookups: a WinNT computer entry whose Children hold local users and groups,
        /// or an LDAP domain entry used as the search root for domain lookups.
        /// </summary>
        private DirectoryEntry userDirectory;

        /// <summary>
        /// The values in this and the following enums are cast to int and passed straight to the
        /// native calls, so they must keep these numbers.
        /// </summary>
        [Flags]
        private enum TokenType
        {
            Primary = 1,
            Impersonation = 2
        }

        /// <summary>
        /// Interactive is used for local accounts and Network for domain accounts in every logon
        /// made here.
        /// </summary>
        [Flags]
        private enum LogonType
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            Unlock = 7
        }

        /// <summary>
        /// Default is the provider passed in every logon made here.
        /// </summary>
        [Flags]
        private enum LogonProvider
        {
            Default = 0x00000000,
            Negotiate = 3,
            NTLM = 2,
            WinNT35 = 1
        }

        /// <summary>
        /// Impersonation is the level asked for when the logon token is duplicated.
        /// </summary>
        [Flags]
        private enum ImpersonationLevel
        {
            Anonymous = 0,
            Identification = 1,
            Impersonation = 2,
            Delegation = 3
        }

        /// <summary>
        /// MaximumAllowed is the access asked for on the duplicated token.
        /// </summary>
        [Flags]
        private enum DuplicateTokenDesiredAccess
        {
            SameAsExisting = 0,
            MaximumAllowed = 0x02000000
        }

        /// <summary>
        /// Binds to the local computer, using Environment.MachineName as both the directory path
        /// part and the logon domain.
        /// </summary>
        public UserWrapper()
            : this(Environment.MachineName)
        {
        }

        public UserWrapper(string workgroup)
        {
            IsServerOnDomain = false;
            DomainOrWorkgroup = workgroup;
            userDirectory = new DirectoryEntry(string.Format("WinNT://{0},computer", workgroup));
        }

        public UserWrapper(string domain, string username, string password, string node)
        {
            IsServerOnDomain = true;
            DomainOrWorkgroup = domain;
            ActiveDirectoryUsername = username;
            ActiveDirectoryPassword = password;
            ActiveDirectoryUserNode = node;
            string path = string.Format("LDAP://{0}", domain);
            userDirectory = new DirectoryEntry(path, username, password, AuthenticationTypes.Secure);
        }

        /// <summary>
        /// Releases the directory root and clears the stored credentials; a held token or profile
        /// handle is not touched here, so LogoffUser has to have run before.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        #region USER WRAPPER CORE MODULE

        /// <summary>
        /// The disposing flag is true only when called from Dispose; with false, just the disposed
        /// marker is set.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Explicitly dispose managed resources
                    if (userDirectory != null)
                    {
                        userDirectory.Dispose();
                    }
                    // From here on IsServerOnDomain reads false and the credential properties read
                    // null.
                    IsServerOnDomain = false;
                    DomainOrWorkgroup = null;
                    ActiveDirectoryUsername = null;
                    ActiveDirectoryPassword = null;
                    ActiveDirectoryUserNode = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Computer name or domain from the constructor; passed as the domain to every native
        /// logon.
        /// </summary>
        private string DomainOrWorkgroup { get; set; }

        private bool IsServerOnDomain { get; set; }

        /// <summary>
        /// This and ActiveDirectoryPassword bind every entry found by search or created under the
        /// node, since each of those DirectoryEntry objects is constructed from a path and needs
        /// the credentials passed again.
        /// </summary>
        private string ActiveDirectoryUsername { get; set; }

        private string ActiveDirectoryPassword { get; set; }

        /// <summary>
        /// Organizational unit name inserted into the domain path when new objects are created.
        /// </summary>
        private string ActiveDirectoryUserNode { get; set; }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP search filter as a backslash and two
        /// hex digits; null and empty strings are returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Backslash is replaced first so the backslashes added by the later replacements are
            // not escaped again; "a*(b)" becomes "a\2a\28b\29".
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        /// <summary>
        /// Returns an entry for the first object of the given class whose cn (for groups) or
        /// sAMAccountName (for anything else) equals objectName, or null when none matches; the
        /// caller owns and disposes it.
        /// </summary>
        private DirectoryEntry GetDomainDirectoryObject(string objectName, string objectClass)
        {
            DirectoryEntry domainObject = null;

            // The searcher is disposed here, but the entry returned is a separate object bound
            // from the result path.
            using (DirectorySearcher searcher = new DirectorySearcher())
            {
                searcher.SearchRoot = userDirectory;
                searcher.SearchScope = SearchScope.Subtree;

                if (OBJECT_GROUP.Equals(objectClass))
                {
                    // For group "Sales" the filter reads "(&(objectClass=Group)(cn=Sales))".
                    searcher.Filter = string.Format("(&(objectClass={0})({1}={2}))", objectClass, ATTRIBUTE_CHILD_NAME, EscapeLdapFilterValue(objectName));
                }
                else
                {
                    searcher.Filter = string.Format("(&(objectClass={0})({1}={2}))", objectClass, ATTRIBUTE_SAM_NAME, EscapeLdapFilterValue(objectName));
                }

                // FindOne takes the first match across the whole subtree, so two objects with the
                // same name yield whichever the directory returns first.
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    domainObject = new DirectoryEntry(result.Path, this.ActiveDirectoryUsername, this.ActiveDirectoryPassword, AuthenticationTypes.Secure);
                }
            }

            return domainObject;
        }

        /// <summary>
        /// Creates a child of the given class named "cn=&lt;objectName&gt;" under the configured
        /// organizational unit and returns it uncommitted; the object exists in the directory only
        /// after the caller's CommitChanges.
        /// </summary>
        private DirectoryEntry AddDomainDirectoryObject(string objectName, string objectClass)
        {
            DirectoryEntry domainObject = null;

            using (DirectorySearcher searcher = new DirectorySearcher())
            {
                using (var node = new DirectoryEntry(searcher.SearchRoot.Path.Insert(7, string.Format("OU={0},", ActiveDirectoryUserNode)), this.ActiveDirectoryUsername, this.ActiveDirectoryPassword, AuthenticationTypes.Secure))
                {
                    // The child is handed to the caller, which disposes it.
                    domainObject = node.Children.Add(string.Format("{0}={1}", ATTRIBUTE_CHILD_NAME, objectName), objectClass);
                }
            }

            return domainObject;
        }

        /// <summary>
        /// Finds the flag attribute and parses its value as an int; throws ArgumentException when
        /// the entry has none of the four spellings.
        /// </summary>
        private int GetUserFlagsValue(PropertyCollection properties)
        {
            string attributeName = GetUserFlagsAttribute(properties);

            return GetUserFlagsValue(properties, attributeName);
        }

        private int GetUserFlagsValue(PropertyCollection properties, string attributeName)
        {
            // The value is turned into text and parsed, so a missing or non-numeric value throws
            // instead of reading as zero.
            return int.Parse(GetUserFlagsObject(properties, attributeName).Value.ToString());
        }

        /// <summary>
        /// Returns the value collection of the flag attribute found by GetUserFlagsAttribute.
        /// </summary>
        private PropertyValueCollection GetUserFlagsObject(PropertyCollection properties)
        {
            string attributeName = GetUserFlagsAttribute(properties);

            return GetUserFlagsObject(properties, attributeName);
        }

        private PropertyValueCollection GetUserFlagsObject(PropertyCollection properties, string attributeName)
        {
            return properties[attributeName];
        }

        /// <summary>
        /// Picks the first of userFlags, UserFlags, userAccountControl and UserAccountControl that
        /// the property collection contains; WinNT and LDAP entries name the attribute differently,
        /// and the callers write back to the same name found here.
        /// </summary>
        private string GetUserFlagsAttribute(PropertyCollection properties)
        {
            string attributeName = string.Empty;

            if (properties.Contains(this.ATTRIBUTE_USER_FLAGS))
            {
                attributeName = this.ATTRIBUTE_USER_FLAGS;
            }
            else if (properties.Contains(this.ATTRIBUTE_USER_FLAGS_PASCAL_CASE))
            {
                attributeName = this.ATTRIBUTE_USER_FLAGS_PASCAL_CASE;
            }
            else if (properties.Contains(this.ATTRIBUTE_USER_ACCOUNT_CONTROL))
            {
                attributeName = this.ATTRIBUTE_USER_ACCOUNT_CONTROL;
            }
            else if (properties.Contains(this.ATTRIBUTE_USER_ACCOUNT_CONTROL_PASCAL_CASE))
            {
                attributeName = this.ATTRIBUTE_USER_ACCOUNT_CONTROL_PASCAL_CASE;
            }

            // Reached with a blank name only when no spelling matched, since each match sets a
            // non-blank name.
            if (string.IsNullOrWhiteSpace(attributeName))
            {
                throw new ArgumentException("User account control flags not found.");
            }

            return attributeName;
        }

        /// <summary>
        /// Tests one bit of the flags value; for the three handled options the result is whether
        /// that bit is set, for example 546 &amp; 2 = 2 gives true for UF_ACCOUNT_DISABLE.
        /// </summary>
        private bool GetUserFlag(PropertyCollection properties, AccountOptions flag)
        {
            // Any option outside the switch returns this default of true.
            bool state = true;

            int bitFlags = GetUserFlagsValue(properties);

            switch (flag)
            {
                case AccountOptions.UF_ACCOUNT_DISABLE:
                    state = Convert.ToBoolean(bitFlags & (int)AccountOptions.UF_ACCOUNT_DISABLE);
                    break;
                case AccountOptions.UF_PASSWD_CANT_CHANGE:
                    state = Convert.ToBoolean(bitFlags & (int)AccountOptions.UF_PASSWD_CANT_CHANGE);
                    break;
                case AccountOptions.UF_PASSWD_NEVER_EXPIRES:
                    state = Convert.ToBoolean(bitFlags & (int)AccountOptions.UF_PASSWD_NEVER_EXPIRES);
                    break;
            }

            return state;
        }

        /// <summary>
        /// Takes the text before the first space; blank input gives an empty string and input
        /// without a space is returned whole.
        /// </summary>
        private string GetFirstName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return string.Empty;
            }

            if (!fullName.Contains(" "))
            {
                return fullName;
            }

            // "Ann Marie Lee" gives "Ann"; with GetLastName giving "Lee", the middle word is
            // dropped from both.
            return fullName.Substring(0, fullName.IndexOf(" "));
        }

        /// <summary>
        /// Takes the text after the last space; blank input and a single word give an empty string.
        /// </summary>
        private string GetLastName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return string.Empty;
            }

            if (!fullName.Contains(" "))
            {
                return string.Empty;
            }

            // A trailing space makes the result empty, as "Lee " gives "".
            return fullName.Substring(fullName.LastIndexOf(" ") + 1);
        }

        /// <summary>
        /// Writes a value only when it is non-null and its text is not blank, so an empty display
        /// name or description leaves the stored value as it was instead of clearing it.
        /// </summary>
        private void SetDomainProperty(DirectoryEntry deUser, string propertyName, object propertyValue)
        {
            if ((propertyValue != null) && (!string.IsNullOrWhiteSpace(propertyValue.ToString())))
            {
                // An existing attribute has its first value replaced; a missing one gets the value
                // added.
                if (deUser.Properties.Contains(propertyName))
                {
                    deUser.Properties[propertyName][0] = propertyValue;
                }
                else
                {
                    deUser.Properties[propertyName].Add(propertyValue);
                }
            }
        }

        /// <summary>
        /// Reports true only when the entry's explicit access rules include both a deny rule for
        /// Everyone and one for Self on the extended right given by canNotChangePasswordGuid.
        /// </summary>
        private bool GetDomainUserCanNotChangePassword(DirectoryEntry deUser)
        {
            ActiveDirectorySecurity sec = deUser.ObjectSecurity;
            // Everyone and Self are the two identities whose rules
            // SetDomainUserCanNotChangePassword writes.
            SecurityIdentifier worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            SecurityIdentifier selfSid = new SecurityIdentifier(WellKnownSidType.SelfSid, null);
            ActiveDirectoryAccessRule denyAccessRuleWorld = new ActiveDirectoryAccessRule(worldSid, ActiveDirectoryRights.ExtendedRight, AccessControlType.Deny, canNotChangePasswordGuid);
            ActiveDirectoryAccessRule denyAccessRuleSelf = new ActiveDirectoryAccessRule(selfSid, ActiveDirectoryRights.ExtendedRight, AccessControlType.Deny, canNotChangePasswordGuid);
            // Only explicit rules are read, and their identities come back as SIDs, the form the
            // rules above are compared in.
            AuthorizationRuleCollection ac = sec.GetAccessRules(true, false, typeof(SecurityIdentifier));
            bool foundMatchDenyWorld = false;
            bool foundMatchDenySelf = false;

            foreach (ActiveDirectoryAccessRule currentRule in ac)
            {
                // Rules for any other object type are ignored, and allow rules never match,
                // because the access type must also equal that of the deny rule built above.
                if (currentRule.ObjectType == canNotChangePasswordGuid)
                {
                    if ((denyAccessRuleWorld.IdentityReference.Value.Equals(currentRule.IdentityReference.Value)) && (denyAccessRuleWorld.AccessControlType == currentRule.AccessControlType))
                    {
                        foundMatchDenyWorld = true;
                    }
                    if ((denyAccessRuleSelf.IdentityReference.Value.Equals(currentRule.IdentityReference.Value)) && (denyAccessRuleSelf.AccessControlType == currentRule.AccessControlType))
                    {
                        foundMatchDenySelf = true;
                    }
                }
            }

            // A deny rule for only one of the two identities reports false.
            return foundMatchDenyWorld && foundMatchDenySelf;
        }

        /// <summary>
        /// Swaps the allow and deny rules for Everyone and Self on the right given by
        /// canNotChangePasswordGuid, then commits the entry.
        /// </summary>
        private void SetDomainUserCanNotChangePassword(DirectoryEntry deUser, bool flag)
        {
            ActiveDirectorySecurity sec = deUser.ObjectSecurity;
            SecurityIdentifier worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            SecurityIdentifier selfSid = new SecurityIdentifier(WellKnownSidType.SelfSid, null);
            ActiveDirectoryAccessRule allowAccessRuleWorld = new ActiveDirectoryAccessRule(worldSid, ActiveDirectoryRights.ExtendedRight, AccessControlType.Allow, canNotChangePasswordGuid);
            ActiveDirectoryAccessRule denyAccessRuleWorld = new ActiveDirectoryAccessRule(worldSid, ActiveDirectoryRights.ExtendedRight, AccessControlType.Deny, canNotChangePasswordGuid);
            ActiveDirectoryAccessRule allowAccessRuleSelf = new ActiveDirectoryAccessRule(selfSid, ActiveDirectoryRights.ExtendedRight, AccessControlType.Allow, canNotChangePasswordGuid);
            ActiveDirectoryAccessRule denyAccessRuleSelf = new ActiveDirectoryAccessRule(selfSid, ActiveDirectoryRights.ExtendedRight, AccessControlType.Deny, canNotChangePasswordGuid);

            // True removes the two exact allow rules and adds the two deny rules; false does the
            // reverse. RemoveAccessRuleSpecific only removes a rule that matches in every part, so
            // other rules stay.
            if (flag)
            {
                // Can not change password
                sec.RemoveAccessRuleSpecific(allowAccessRuleWorld);
                sec.AddAccessRule(denyAccessRuleWorld);
                sec.RemoveAccessRuleSpecific(allowAccessRuleSelf);
                sec.AddAccessRule(denyAccessRuleSelf);
            }
            else
            {
                // Can change password
                sec.RemoveAccessRuleSpecific(denyAccessRuleWorld);
                sec.AddAccessRule(allowAccessRuleWorld);
                sec.RemoveAccessRuleSpecific(denyAccessRuleSelf);
                sec.AddAccessRule(allowAccessRuleSelf);
            }

            // Committing here means callers need not commit the rule change themselves; other
            // pending property changes on the entry are saved by the same call.
            deUser.CommitChanges();
        }

        /// <summary>
        /// Maps a domain dictionary onto UserObject: sAMAccountName as name, displayName as full
        /// name, description, the added group, the computed UserAccountControl entry as enabled
        /// state, and the two computed flags; absent keys become empty strings, which UserObject
        /// turns into its defaults.
        /// </summary>
        private UserObject PrepareDomainUserObject(IDictionary<string, string> props)
        {
            return new UserObject(
                props.ContainsKey(this.ATTRIBUTE_SAM_NAME) ? props[this.ATTRIBUTE_SAM_NAME] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_DISPLAY_NAME) ? props[this.ATTRIBUTE_DISPLAY_NAME] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_DOMAIN_DESCRIPTION) ? props[this.ATTRIBUTE_DOMAIN_DESCRIPTION] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_GROUP) ? props[this.ATTRIBUTE_GROUP] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_IS_ACTIVE) ? props[this.ATTRIBUTE_IS_ACTIVE] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD) ? props[this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_PROFILE_EXISTS) ? props[this.ATTRIBUTE_PROFILE_EXISTS] : string.Empty
                );
        }

        /// <summary>
        /// Same mapping for workgroup dictionaries, which use Name, FullName, Description and the
        /// computed Enabled key.
        /// </summary>
        private UserObject PrepareWorkgroupUserObject(IDictionary<string, string> props)
        {
            return new UserObject(
                props.ContainsKey(this.ATTRIBUTE_NAME) ? props[this.ATTRIBUTE_NAME] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_FULL_NAME) ? props[this.ATTRIBUTE_FULL_NAME] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_DESCRIPTION) ? props[this.ATTRIBUTE_DESCRIPTION] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_GROUP) ? props[this.ATTRIBUTE_GROUP] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_ENABLED) ? props[this.ATTRIBUTE_ENABLED] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD) ? props[this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD] : string.Empty,
                props.ContainsKey(this.ATTRIBUTE_PROFILE_EXISTS) ? props[this.ATTRIBUTE_PROFILE_EXISTS] : string.Empty
                );
        }

        /// <summary>
        /// Adds the user to the named domain group unless a member with the same name, ignoring
        /// case, is already there; an unknown group does nothing.
        /// </summary>
        private void AddDomainUserToGroup(string group, DirectoryEntry deUser)
        {
            using (DirectoryEntry groupEntry = GetDomainDirectoryObject(group, OBJECT_GROUP))
            {
                if (groupEntry != null)
                {
                    object members = groupEntry.Invoke(ACTION_GET_MEMBERS, null);
                    bool isMember = false;
                    if (members != null)
                    {
                        foreach (object member in (System.Collections.IEnumerable)members)
                        {
                            using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                            {
                                // Names are compared in lower case, so "CN=Ann" and "cn=ann" count
                                // as the same member.
                                if (memberEntry.Name.ToLower().Equals(deUser.Name.ToLower()))
                                {
                                    isMember = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!isMember)
                    {
                        // The member is passed by its ADsPath, and the group's change is committed
                        // right away.
                        groupEntry.Invoke(ACTION_ADD, new object[] { deUser.Path });
                        groupEntry.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Workgroup version: finds the group among the computer's children and adds the user by
        /// path unless a member with the same name, ignoring case, is already there.
        /// </summary>
        private void AddWorkgroupUserToGroup(string group, DirectoryEntry deUser)
        {
            using (DirectoryEntry groupEntry = userDirectory.Children.Find(group, OBJECT_GROUP))
            {
                if (groupEntry != null)
                {
                    object members = groupEntry.Invoke(ACTION_GET_MEMBERS, null);
                    bool isMember = false;
                    if (members != null)
                    {
                        foreach (object member in (System.Collections.IEnumerable)members)
                        {
                            using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                            {
                                if (memberEntry.Name.ToLower().Equals(deUser.Name.ToLower()))
                                {
                                    isMember = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!isMember)
                    {
                        groupEntry.Invoke(ACTION_ADD, new object[] { deUser.Path });
                        groupEntry.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for groups whose upper-cased name starts with one of the listed prefixes
        /// or equals REPLICATOR, and true otherwise; ListWorkgroupGroup uses it to hide these
        /// groups unless all groups are asked for.
        /// </summary>
        private bool IsValidUserGroup(string group)
        {
            bool isValid = true;

            // Upper-casing makes the test ignore case, so "sqlAdmins" is rejected like
            // "SQLADMINS"; a null group throws here.
            string groupName = group.ToUpper();

            if (
                groupName.StartsWith("TFS") ||
                groupName.StartsWith("RDS") ||
                groupName.StartsWith("IIS") ||
                groupName.StartsWith("ACCESS") ||
                groupName.StartsWith("EVENT") ||
                groupName.StartsWith("SYSTEM") ||
                groupName.StartsWith("HYPER-V") ||
                groupName.StartsWith("SQL") ||
                groupName.StartsWith("QUICKHEAL") ||
                groupName.StartsWith("WSS") ||
                groupName.StartsWith("MSS") ||
                groupName.Equals("REPLICATOR")
               )
            {
                isValid = false;
            }
            else
            {
                isValid = true;
            }

            return isValid;
        }

        /// <summary>
        /// Logs on, loads the profile and logs off, in that order. LoadUserProfile relies on the
        /// hToken that LogonUser sets, and LogoffUser releases both handles, also when the load
        /// fails. Loading a profile that does not yet exist creates it. Domain accounts use a
        /// network logon and local accounts an interactive one.
        /// </summary>
        private void CreateUserProfile(string username, string password)
        {
            if (this.IsServerOnDomain)
            {
                this.LogonUser(this.DomainOrWorkgroup, username, password, LogonType.Network, LogonProvider.Default);
            }
            else
            {
                this.LogonUser(this.DomainOrWorkgroup, username, password, LogonType.Interactive, LogonProvider.Default);
            }

            try
            {
                this.LoadUserProfile(username);
            }
            finally
            {
                this.LogoffUser(username);
            }
        }

        #endregion

        #region GROUP MODULE

        /// <summary>
        /// Lists groups with the IsValidUserGroup filter applied.
        /// </summary>
        public IList<string> ListGroup()
        {
            if (this.IsServerOnDomain)
            {
                return this.ListDomainGroup();
            }
            else
            {
                return this.ListWorkgroupGroup();
            }
        }

        /// <summary>
        /// Passing true lists every group name, false applies the IsValidUserGroup filter.
        /// </summary>
        public IList<string> ListGroup(bool listAllGroups)
        {
            if (this.IsServerOnDomain)
            {
                return this.ListDomainGroup(listAllGroups);
            }
            else
            {
                return this.ListWorkgroupGroup(listAllGroups);
            }
        }

        /// <summary>
        /// Returns those of the given groups that exist in the filtered group list, in the order
        /// given.
        /// </summary>
        public IList<string> EnsureGroup(IList<string> groups)
        {
            if (this.IsServerOnDomain)
            {
                return this.EnsureDomainGroup(groups);
            }
            else
            {
                return this.EnsureWorkgroupGroup(groups);
            }
        }

        /// <summary>
        /// Domain groups are searched by cn and workgroup groups found among the computer's
        /// children; both report errors as false.
        /// </summary>
        public bool ExistsGroup(string group)
        {
            if (this.IsServerOnDomain)
            {
                return this.ExistsDomainGroup(group);
            }
            else
            {
                return this.ExistsWorkgroupGroup(group);
            }
        }

        #endregion

        #region USER MODULE

        /// <summary>
        /// Returns username to group pairs across the groups; a user in several groups is kept with
        /// the first group listed.
        /// </summary>
        public IDictionary<string, string> ListUser(IList<string> groups)
        {
            if (this.IsServerOnDomain)
            {
                return this.ListDomainUser(groups);
            }
            else
            {
                return this.ListWorkgroupUser(groups);
            }
        }

        /// <summary>
        /// Returns username to group pairs for one group; an unknown group gives an empty
        /// dictionary.
        /// </summary>
        public IDictionary<string, string> ListUser(string group)
        {
            if (this.IsServerOnDomain)
            {
                return this.ListDomainUser(group);
            }
            else
            {
                return this.ListWorkgroupUser(group);
            }
        }

        /// <summary>
        /// Builds a UserObject for each listed user, loading that user's full properties one by
        /// one.
        /// </summary>
        public IList<UserObject> ListUserObject(IList<string> groups)
        {
            if (this.IsServerOnDomain)
            {
                return this.ListDomainUserObject(groups);
            }
            else
            {
                return this.ListWorkgroupUserObject(groups);
            }
        }

        public IList<UserObject> ListUserObject(IList<string> groups, string filter)
        {
            // Loads every user of the groups, then keeps those whose name or full name contains
            // the filter ignoring case, or whose Enabled text does, so "tru" keeps enabled users
            // and "als" also keeps disabled ones; a null or empty filter keeps all.
            IList<UserObject> userObjects = null;

            // Get the user object list
            if (this.IsServerOnDomain)
            {
                userObjects = this.ListDomainUserObject(groups);
            }
            else
            {
                userObjects = this.ListWorkgroupUserObject(groups);
            }

            // If the user object list is NULL, then jump on to an empty list instance
            if (userObjects == null)
            {
                userObjects = new List<UserObject>();
            }

            // Prepare the filter string for the search
            filter = (filter ?? string.Empty).ToLower();

            // Filter for the terms using the conditions matching
            IEnumerable<UserObject> filteredUserObjects = !string.IsNullOrEmpty(filter)
                  ? userObjects.Where(t => t.Name.ToLower().Contains(filter) || t.FullName.ToLower().Contains(filter) || t.Enabled.ToString().ToLower().Contains(filter))
                  : userObjects;

            // If filtered items list is not NULL, then return the filtered user objects collection.
            if (filteredUserObjects != null)
            {
                // ToList copies the matches into a new list, independent of the one loaded.
                return filteredUserObjects.ToList<UserObject>();
            }

            // Default value of this function is NULL.
            return null;
        }

        /// <summary>
        /// Single-group form of ListUserObject.
        /// </summary>
        public IList<UserObject> ListUserObject(string group)
        {
            if (this.IsServerOnDomain)
            {
                return this.ListDomainUserObject(group);
            }
            else
            {
                return this.ListWorkgroupUserObject(group);
            }
        }

        public IList<UserObject> ListUserObject(string group, string filter)
        {
            // Same filtering as the list form, applied to one group's users.
            IList<UserObject> userObjects = null;

            // Get the user object list
            if (this.IsServerOnDomain)
            {
                userObjects = this.ListDomainUserObject(group);
            }
            else
            {
                userObjects = this.ListWorkgroupUserObject(group);
            }

            // If the user object list is NULL, then jump on to an empty list instance
            if (userObjects == null)
            {
                userObjects = new List<UserObject>();
            }

            // Prepare the filter string for the search
            filter = (filter ?? string.Empty).ToLower();

            // Filter for the terms using the conditions matching
            IEnumerable<UserObject> filteredUserObjects = !string.IsNullOrEmpty(filter)
                  ? userObjects.Where(t => t.Name.ToLower().Contains(filter) || t.FullName.ToLower().Contains(filter) || t.Enabled.ToString().ToLower().Contains(filter))
                  : userObjects;

            // If filtered items list is not NULL, then return the filtered user objects collection.
            if (filteredUserObjects != null)
            {
                // Returns a new list holding the matches.
                return filteredUserObjects.ToList<UserObject>();
            }

            // Default value of this function is NULL.
            return null;
        }

        /// <summary>
        /// Returns null when the user is not found; on a workgroup that means not a member of the
        /// group, on a domain not found by search. The group given is stored in the result as
        /// passed.
        /// </summary>
        public UserObject LoadUserObject(string group, string username)
        {
            if (this.IsServerOnDomain)
            {
                return this.LoadDomainUserObject(group, username);
            }
            else
            {
                return this.LoadWorkgroupUserObject(group, username);
            }
        }

        /// <summary>
        /// A user that does not exist yields a small placeholder dictionary with name, group and a
        /// false enabled state instead of an exception.
        /// </summary>
        public IDictionary<string, string> LoadUserProperties(string group, string username)
        {
            if (this.IsServerOnDomain)
            {
                return this.LoadDomainUserProperties(group, username);
            }
            else
            {
                return this.LoadWorkgroupUserProperties(group, username);
            }
        }

        /// <summary>
        /// Errors during the lookup are reported as false.
        /// </summary>
        public bool ExistsUser(string username)
        {
            if (this.IsServerOnDomain)
            {
                return this.ExistsDomainUser(username);
            }
            else
            {
                return this.ExistsWorkgroupUser(username);
            }
        }

        /// <summary>
        /// Creates the account, sets its flags and password, adds it to the group and the default
        /// users group, and creates its profile by logging on as it; a ValidationException is
        /// thrown when the user already exists.
        /// </summary>
        public void AddUser(string username, string password, string description, string display, string group, bool enabled, bool canNotChangePassword)
        {
            if (this.IsServerOnDomain)
            {
                this.AddDomainUser(username, password, description, display, group, enabled, canNotChangePassword);
            }
            else
            {
                this.AddWorkgroupUser(username, password, description, display, group, enabled, canNotChangePassword);
            }
        }

        /// <summary>
        /// Updates an existing account; a blank password leaves the password as it was, and the
        /// profile is created only when configureProfile is true.
        /// </summary>
        public void EditUser(string username, string password, string description, string display, string group, bool enabled, bool canNotChangePassword, bool configureProfile)
        {
            if (this.IsServerOnDomain)
            {
                this.EditDomainUser(username, password, description, display, group, enabled, canNotChangePassword, configureProfile);
            }
            else
            {
                this.EditWorkgroupUser(username, password, description, display, group, enabled, canNotChangePassword, configureProfile);
            }
        }

        #endregion

        #region PASSWORD MODULE

        /// <summary>
        /// Any failure, including a wrong password, returns false rather than throwing.
        /// </summary>
        public bool CheckPassword(string username, string password)
        {
            bool status = false;

            if (this.IsServerOnDomain)
            {
                try
                {
                    status = this.CheckDomainPassword(username, password);
                }
                catch
                {
                    status = false;
                }
            }
            else
            {
                try
                {
                    status = this.CheckWorkgroupPassword(username, password);
                }
                catch
                {
                    status = false;
                }
            }

            return status;
        }

        /// <summary>
        /// Throws SecurityException when the account may not change its password, when the old
        /// password fails to log on, or when the new one is refused.
        /// </summary>
        public void ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (this.IsServerOnDomain)
            {
                this.ChangeDomainPassword(username, oldPassword, newPassword);
            }
            else
            {
                this.ChangeWorkgroupPassword(username, oldPassword, newPassword);
            }
        }

        #endregion

        #region DOMAIN GROUP MODULE

        /// <summary>
        /// Domain group listing reuses the workgroup code, which enumerates the direct children of
        /// userDirectory, here the domain root entry.
        /// </summary>
        private IList<string> ListDomainGroup()
        {
            return this.ListWorkgroupGroup(false);
        }

        private IList<string> ListDomainGroup(bool listAllGroups)
        {
            return this.ListWorkgroupGroup(listAllGroups);
        }

        /// <summary>
        /// Also reuses the workgroup code, so the groups are checked against the same children
        /// list.
        /// </summary>
        private IList<string> EnsureDomainGroup(IList<string> groups)
        {
            return this.EnsureWorkgroupGroup(groups);
        }

        /// <summary>
        /// The group is looked up through the directory search, as the other domain lookups are,
        /// and every error is reported as false.
        /// </summary>
        private bool ExistsDomainGroup(string group)
        {
            bool exists;

            try
            {
                using (DirectoryEntry groupEntry = this.GetDomainDirectoryObject(group, this.OBJECT_GROUP))
                {
                    exists = groupEntry != null;
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                exists = false;
            }

            return exists;
        }

        #endregion

        #region DOMAIN USER MODULE

        /// <summary>
        /// Groups are read in list order, and the first group a user appears in wins, as in the
        /// workgroup listing.
        /// </summary>
        private IDictionary<string, string> ListDomainUser(IList<string> groups)
        {
            IDictionary<string, string> users = null;

            try
            {
                users = new Dictionary<string, string>();
                foreach (string group in groups)
                {
                    foreach (KeyValuePair<string, string> user in ListDomainUser(group))
                    {
                        if (!users.ContainsKey(user.Key))
                        {
                            users.Add(user);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return users;
        }

        /// <summary>
        /// Keys are the members' sAMAccountNames, the names the other domain lookups take, and
        /// values the group name. The group is found through the directory search; an unknown
        /// group has no members.
        /// </summary>
        private IDictionary<string, string> ListDomainUser(string group)
        {
            IDictionary<string, string> userList = null;

            try
            {
                userList = new Dictionary<string, string>();
                using (DirectoryEntry groupEntry = this.GetDomainDirectoryObject(group, this.OBJECT_GROUP))
                {
                    if (groupEntry != null)
                    {
                        object members = groupEntry.Invoke(this.ACTION_GET_MEMBERS, null);
                        foreach (object member in (System.Collections.IEnumerable)members)
                        {
                            using (DirectoryEntry memberEntry = new DirectoryEntry(member))
                            {
                                // The directory spells the class "user".
                                if (this.OBJECT_USER.Equals(memberEntry.SchemaClassName, StringComparison.OrdinalIgnoreCase))
                                {
                                    userList.Add(memberEntry.Properties[this.ATTRIBUTE_SAM_NAME].Value.ToString(), group);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return userList;
        }

        /// <summary>
        /// Lists the users of the groups, then loads each one's properties without the existence
        /// check, because the names come from the directory; one failing user fails the whole list.
        /// </summary>
        private IList<UserObject> ListDomainUserObject(IList<string> groups)
        {
            IList<UserObject> users = null;

            try
            {
                IDictionary<string, string> userList = ListDomainUser(groups);

                users = new List<UserObject>();

                foreach (KeyValuePair<string, string> principal in userList)
                {
                    // principal.Value is the group and principal.Key the sAMAccountName.
                    IDictionary<string, string> props = LoadDomainUserProperties(principal.Value, principal.Key, false);

                    users.Add(PrepareDomainUserObject(props));
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return users;
        }

        /// <summary>
        /// Wraps the group in a one-item list.
        /// </summary>
        private IList<UserObject> ListDomainUserObject(string group)
        {
            return this.ListDomainUserObject(new List<string> { group });
        }

        /// <summary>
        /// Returns null when no user with that sAMAccountName exists; otherwise the properties are
        /// read from the found entry with the given group, which is not checked against the user's
        /// memberships.
        /// </summary>
        private UserObject LoadDomainUserObject(string group, string username)
        {
            UserObject userObject = null;

            try
            {
                using (DirectoryEntry user = GetDomainDirectoryObject(username, OBJECT_USER))
                {
                    if (user == null)
                    {
                        return userObject;
                    }

                    IDictionary<string, string> props = this.LoadDomainUserProperties(group, user);
                    userObject = PrepareDomainUserObject(props);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LOAD_OBJECT_EXCEPTION_MSG, ex);
            }

            return userObject;
        }

        /// <summary>
        /// Checks existence first, giving the placeholder dictionary for a missing user.
        /// </summary>
        private IDictionary<string, string> LoadDomainUserProperties(string group, string username)
        {
            return this.LoadDomainUserProperties(group, username, true);
        }

        /// <summary>
        /// With checkForExistence false the user must exist: a null search result is passed on to
        /// the entry overload and ends in the wrapped load exception.
        /// </summary>
        private IDictionary<string, string> LoadDomainUserProperties(string group, string username, bool checkForExistence)
        {
            IDictionary<string, string> props = null;

            try
            {
                props = new Dictionary<string, string>();

                // The placeholder holds Name, GroupName and UserAccountControl as "False", so
                // PrepareDomainUserObject sees a disabled user whose Name is empty, as it reads
                // sAMAccountName.
                if (checkForExistence && (!this.ExistsDomainUser(username)))
                {
                    props.Add(this.ATTRIBUTE_NAME, username);
                    props.Add(this.ATTRIBUTE_GROUP, group);
                    props.Add(this.ATTRIBUTE_IS_ACTIVE, false.ToString());
                    return props;
                }

                // The search runs again here after the one inside ExistsDomainUser.
                using (DirectoryEntry user = this.GetDomainDirectoryObject(username, OBJECT_USER))
                {
                    props = this.LoadDomainUserProperties(group, user);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LOAD_PROPS_EXCEPTION_MSG, ex);
            }

            return props;
        }

        /// <summary>
        /// Copies every readable property as text, then adds the group, the profile test, the
        /// enabled state from the disable bit and the can-not-change state from the access rules.
        /// </summary>
        private IDictionary<string, string> LoadDomainUserProperties(string group, DirectoryEntry user)
        {
            IDictionary<string, string> props = null;

            try
            {
                props = new Dictionary<string, string>();

                foreach (object name in user.Properties.PropertyNames)
                {
                    try
                    {
                        string key = name.ToString();
                        // A property whose value cannot be read or turned into text is logged and
                        // skipped; a multi-valued property yields the text of the array object,
                        // not of its items.
                        props.Add(key, user.Properties[key].Value.ToString());
                    }
                    catch (Exception ex1)
                    {
                        Console.Write(ex1.ToString());
                    }
                }

                props.Add(ATTRIBUTE_GROUP, group);

                // Only the presence of lastLogon is tested, not its value.
                bool profileExists = user.Properties.Contains(this.ATTRIBUTE_LAST_LOGON);
                props.Add(ATTRIBUTE_PROFILE_EXISTS, profileExists.ToString());

                // The flags lookup throws ArgumentException when the entry has no flag attribute,
                // which ends in the wrapped load exception.
                bool enabled = !this.GetUserFlag(user.Properties, AccountOptions.UF_ACCOUNT_DISABLE);
                props.Add(ATTRIBUTE_IS_ACTIVE, enabled.ToString());

                // Unlike the workgroup load, this state comes from the access rules, not from a
                // flag bit.
                bool canNotChangePassword = this.GetDomainUserCanNotChangePassword(user);
                props.Add(ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD, canNotChangePassword.ToString());
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LOAD_PROPS_EXCEPTION_MSG, ex);
            }

            return props;
        }

        /// <summary>
        /// Any search error reports false, so a directory that cannot be reached looks the same as
        /// a missing user.
        /// </summary>
        private bool ExistsDomainUser(string username)
        {
            bool exists;

            try
            {
                using (DirectoryEntry user = this.GetDomainDirectoryObject(username, OBJECT_USER))
                {
                    exists = (user != null);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Creates a domain user in steps, each committed before the next because later steps read
        /// or need what earlier ones stored: attributes, flag bits, access rules, password, then
        /// group memberships and profile. An error after the first commit leaves the account in the
        /// directory.
        /// </summary>
        private void AddDomainUser(string username, string password, string description, string display, string group, bool enabled, bool canNotChangePassword)
        {
            try
            {
                // This ValidationException is rethrown unchanged by the first catch below.
                if (this.ExistsDomainUser(username))
                {
                    throw new Melnozo.Win.Core.Exceptions.ValidationException(string.Format(this.WINDOWS_USER_ALREADY_EXISTS_VALIDATION_MSG, username));
                }

                // The new user is created under the configured organizational unit and saved only
                // at the first commit.
                using (DirectoryEntry user = AddDomainDirectoryObject(username, OBJECT_USER))
                {
                    // Both sAMAccountName and userPrincipalName are set to the username as given.
                    SetDomainProperty(user, ATTRIBUTE_SAM_NAME, username);
                    SetDomainProperty(user, ATTRIBUTE_PRINCIPAL_NAME, username);
                    SetDomainProperty(user, ATTRIBUTE_DISPLAY_NAME, display);
                    SetDomainProperty(user, ATTRIBUTE_DESCRIPTION, description);
                    SetDomainProperty(user, ATTRIBUTE_FIRST_NAME, GetFirstName(display));
                    SetDomainProperty(user, ATTRIBUTE_LAST_NAME, GetLastName(display));
                    // Written as a whole value, 544 when enabled and 546 when disabled.
                    SetDomainProperty(user, ATTRIBUTE_IS_ACTIVE, enabled ? AccountStatus.Enable : AccountStatus.Disable);

                    // This commit creates the object, so the flags read next are the stored ones.
                    user.CommitChanges();

                    // Get user account flags
                    string attributeName = GetUserFlagsAttribute(user.Properties);
                    // The attribute name found here is reused for both writes below, so they go to
                    // the same spelling.
                    int bitFlags = GetUserFlagsValue(user.Properties, attributeName);

                    bitFlags |= (int)(AccountOptions.UF_NORMAL_ACCOUNT | AccountOptions.UF_PASSWD_NEVER_EXPIRES);

                    // The two bits are 0x10200. OR keeps every bit already set, so a stored 546
                    // (0x222) becomes 66082 (0x10222).
                    SetDomainProperty(user, attributeName, bitFlags);

                    user.CommitChanges();

                    // Configure the can not change password flag
                    this.SetDomainUserCanNotChangePassword(user, canNotChangePassword);

                    // SetPassword runs on the committed object, and its own commit follows.
                    try
                    {
                        user.Invoke(this.ACTION_SET_PASSWORD, new object[] { password });
                        user.CommitChanges();
                    }
                    catch (TargetInvocationException ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                    }

                    // With its password set, the account no longer needs PASSWD_NOT_REQD.
                    SetDomainProperty(user, attributeName, bitFlags & ~(int)AccountOptions.UF_PASSWD_NOT_REQD);
                    // After this commit the flags hold the requested enabled state plus the normal
                    // account and never-expires bits: 66048 when enabled, 66050 when disabled.
                    user.CommitChanges();

                    // Add user to the group
                    try
                    {
                        // A failure here throws, but the account created above stays.
                        this.AddDomainUserToGroup(group, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG, ex);
                    }

                    // Add user to the domain users group
                    try
                    {
                        // Errors here are only written to the console, so the add still succeeds.
                        this.AddDomainUserToGroup(GROUP_DOMAIN_USERS, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                    }

                    // Create user profile
                    try
                    {
                        // Logs on as the new user to load and so create the profile; a failure
                        // throws although the account and memberships already exist.
                        this.CreateUserProfile(username, password);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_PROFILE_CREATE_EXCEPTION_MSG, ex);
                    }
                }
            }
            catch (Melnozo.Win.Core.Exceptions.ValidationException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.Win32Exception ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Console.Write(ex.Message);

                // A COMException raised outside the inner TargetInvocationException handler, for
                // example by a commit, is mapped to the policy exception only by this message
                // test.
                if (ex.Message.StartsWith(this.PASSWORD_POLICY_ERROR_DETECTION_PHRASE))
                {
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                }
                else
                {
                    throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
            }
        }

        /// <summary>
        /// Updates a domain user in the same committed steps as AddDomainUser; the sAMAccountName
        /// is never changed.
        /// </summary>
        private void EditDomainUser(string username, string password, string description, string display, string group, bool enabled, bool canNotChangePassword, bool configureProfile)
        {
            try
            {
                if (!this.ExistsDomainUser(username))
                {
                    throw new Melnozo.Win.Core.Exceptions.ValidationException(string.Format(this.WINDOWS_USER_DOES_NOT_EXIST_VALIDATION_MSG, username));
                }

                using (DirectoryEntry user = GetDomainDirectoryObject(username, OBJECT_USER))
                {
                    // Blank display or description is skipped by SetDomainProperty, so the old
                    // values, including the first and last name, stay.
                    SetDomainProperty(user, this.ATTRIBUTE_DISPLAY_NAME, display);
                    SetDomainProperty(user, this.ATTRIBUTE_DESCRIPTION, description);
                    SetDomainProperty(user, this.ATTRIBUTE_FIRST_NAME, this.GetFirstName(display));
                    SetDomainProperty(user, this.ATTRIBUTE_LAST_NAME, this.GetLastName(display));
                    // The flags are replaced by 544 or 546 at the next commit, whatever bits they
                    // held before.
                    SetDomainProperty(user, this.ATTRIBUTE_IS_ACTIVE, enabled ? AccountStatus.Enable : AccountStatus.Disable);

                    user.CommitChanges();

                    // Get user account flags
                    string attributeName = GetUserFlagsAttribute(user.Properties);
                    // The flags are read after the first commit, so they include whatever that
                    // commit stored. LDAP attribute names ignore case, so ATTRIBUTE_IS_ACTIVE and
                    // userAccountControl name the same attribute. A stored 546 becomes 546 | 65536
                    // = 66082 when canNotChangePassword is set, and is written without
                    // PASSWD_NOT_REQD (32) as 66050, since the account has its password.
                    int bitFlags = GetUserFlagsValue(user.Properties, attributeName);

                    // Configure the can not change password flag
                    if (canNotChangePassword)
                    {
                        this.SetDomainUserCanNotChangePassword(user, canNotChangePassword);
                        // Only the never-expires bit is added to the flags here. The can-not-change
                        // state itself lives in the access rules written by the call above, and
                        // clearing canNotChangePassword leaves that bit set.
                        bitFlags |= (int)AccountOptions.UF_PASSWD_NEVER_EXPIRES;
                    }
                    else
                    {
                        this.SetDomainUserCanNotChangePassword(user, canNotChangePassword);
                    }

                    SetDomainProperty(user, attributeName, bitFlags & ~(int)AccountOptions.UF_PASSWD_NOT_REQD);

                    // The access rules were already committed by
                    // SetDomainUserCanNotChangePassword; this commit saves the flags.
                    user.CommitChanges();

                    try
                    {
                        // A blank password leaves the password as it was.
                        if (!string.IsNullOrWhiteSpace(password))
                        {
                            user.Invoke(this.ACTION_SET_PASSWORD, new object[] { password });
                            user.CommitChanges();
                        }
                    }
                    catch (TargetInvocationException ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                    }

                    // Add user to the group
                    try
                    {
                        // Membership is added only when missing, so editing with the user's
                        // current group changes nothing there.
                        this.AddDomainUserToGroup(group, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG, ex);
                    }

                    // Add user to the domain users group
                    try
                    {
                        // As in AddDomainUser, a failure here is only logged.
                        this.AddDomainUserToGroup(GROUP_DOMAIN_USERS, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                    }

                    // Create user profile
                    try
                    {
                        if (configureProfile)
                        {
                            // The profile logon uses the password argument, so it needs the
                            // account's current password even when no change was asked for.
                            this.CreateUserProfile(username, password);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_PROFILE_CREATE_EXCEPTION_MSG, ex);
                    }
                }
            }
            catch (Melnozo.Win.Core.Exceptions.ValidationException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.Win32Exception ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Console.Write(ex.ToString());

                if (ex.Message.StartsWith(this.PASSWORD_POLICY_ERROR_DETECTION_PHRASE))
                {
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                }
                else
                {
                    throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
            }
        }

        /// <summary>
        /// Verifies the password by a network logon on the domain; true when the logon and token
        /// duplication succeed.
        /// </summary>
        private bool CheckDomainPassword(string username, string password)
        {
            bool status = false;

            try
            {
                try
                {
                    this.LogonUser(this.DomainOrWorkgroup, username, password, LogonType.Network, LogonProvider.Default);
                    status = true;
                }
                catch (Win32Exception ex)
                {
                    Console.Write(ex.ToString());
                    // Token duplication failure also lands here, as LogonUser throws the same
                    // exception type for it.
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_DID_NOT_MATCH_EXCEPTION_MSG, ex);
                }

                // The token only proves the password, so it is released at once.
                this.LogoffUser(username);
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_CHECK_PASSWORD_EXCEPTION_MSG, ex);
            }

            return status;
        }

        /// <summary>
        /// Refuses the change when the account is marked as unable to change its password, verifies
        /// the old password by logging on, then sets the new one through the directory entry.
        /// </summary>
        private void ChangeDomainPassword(string username, string oldPassword, string newPassword)
        {
            try
            {
                // An empty group is passed as none is needed. A missing user gives the placeholder
                // without the flag key, so this check passes and the logon below fails instead.
                IDictionary<string, string> userProps = this.LoadDomainUserProperties(string.Empty, username);
                if (userProps.ContainsKey(this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD))
                {
                    if (bool.Parse(userProps[this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD]))
                    {
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(this.WINDOWS_USER_CAN_NOT_CHANGE_PASSWORD_EXCEPTION_MSG);
                    }
                }

                try
                {
                    // The logon with the old password is what verifies it, because SetPassword
                    // below does not take the old one.
                    this.LogonUser(this.DomainOrWorkgroup, username, oldPassword, LogonType.Network, LogonProvider.Default);
                }
                catch (Win32Exception ex)
                {
                    Console.Write(ex.ToString());
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_DID_NOT_MATCH_EXCEPTION_MSG, ex);
                }

                // The verification token is released before the directory write.
                this.LogoffUser(username);

                using (DirectoryEntry user = this.GetDomainDirectoryObject(username, this.OBJECT_USER))
                {
                    try
                    {
                        // Runs with the wrapper's bound credentials rather than as the user.
                        user.Invoke(this.ACTION_SET_PASSWORD, new object[] { newPassword });
                        user.CommitChanges();
                    }
                    catch (TargetInvocationException ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                    }
                }
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.Win32Exception ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Console.Write(ex.ToString());

                if (ex.Message.StartsWith(this.PASSWORD_POLICY_ERROR_DETECTION_PHRASE))
                {
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                }
                else
                {
                    throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_CHANGE_PASSWORD_EXCEPTION_MSG, ex);
            }
        }

        #endregion

        #region WORKGROUP GROUP MODULE

        private IList<string> ListWorkgroupGroup()
        {
            return this.ListWorkgroupGroup(false);
        }

        /// <summary>
        /// Collects the names of userDirectory's children, all of them when listAllGroups is true
        /// and otherwise only those IsValidUserGroup accepts.
        /// </summary>
        private IList<string> ListWorkgroupGroup(bool listAllGroups)
        {
            IList<string> groups = null;

            try
            {
                groups = new List<string>();

                this.userDirectory.Children.SchemaFilter.Add(OBJECT_GROUP);

                if (listAllGroups)
                {
                    foreach (DirectoryEntry child in this.userDirectory.Children)
                    {
                        groups.Add(child.Name);
                    }
                }
                else
                {
                    foreach (DirectoryEntry child in this.userDirectory.Children)
                    {
                        if (IsValidUserGroup(child.Name))
                        {
                            groups.Add(child.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_GROUP_LIST_EXCEPTION_MSG, ex);
            }

            return groups;
        }

        /// <summary>
        /// Keeps each requested group that appears in the filtered list; the order and duplicates
        /// of the input are kept, and groups hidden by IsValidUserGroup are never returned.
        /// </summary>
        private IList<string> EnsureWorkgroupGroup(IList<string> groups)
        {
            IList<string> ensuredGroups = null;

            try
            {
                ensuredGroups = new List<string>();

                // Get the groups
                IList<string> existingGroups = this.ListWorkgroupGroup();

                foreach (string group in groups)
                {
                    // List<string>.Contains compares exactly, so "users" does not match "Users".
                    if (existingGroups.Contains(group))
                    {
                        ensuredGroups.Add(group);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_GROUP_ENSURE_EXCEPTION_MSG, ex);
            }

            return ensuredGroups;
        }

        /// <summary>
        /// Finds the group among the computer's children; any error reports false.
        /// </summary>
        private bool ExistsWorkgroupGroup(string group)
        {
            bool exists;

            try
            {
                using (DirectoryEntry child = this.userDirectory.Children.Find(group, this.OBJECT_GROUP))
                {
                    exists = child != null;
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                exists = false;
            }

            return exists;
        }

        #endregion

        #region WORKGROUP USER MODULE

        /// <summary>
        /// A user listed under several groups keeps the first group in list order.
        /// </summary>
        private IDictionary<string, string> ListWorkgroupUser(IList<string> groups)
        {
            IDictionary<string, string> users = null;

            try
            {
                users = new Dictionary<string, string>();
                foreach (string group in groups)
                {
                    IDictionary<string, string> groupUsers = ListWorkgroupUser(group);
                    foreach (KeyValuePair<string, string> user in groupUsers)
                    {
                        if (!users.ContainsKey(user.Key))
                        {
                            users.Add(user);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return users;
        }

        /// <summary>
        /// Keys are member names and values the group's name; an unknown group gives an empty
        /// dictionary.
        /// </summary>
        private IDictionary<string, string> ListWorkgroupUser(string group)
        {
            IDictionary<string, string> userList = null;

            try
            {
                userList = new Dictionary<string, string>();
                using (DirectoryEntry groupEntry = this.userDirectory.Children.Find(group, this.OBJECT_GROUP))
                {
                    if (groupEntry != null)
                    {
                        object members = groupEntry.Invoke(this.ACTION_GET_MEMBERS, null);
                        foreach (object member in (System.Collections.IEnumerable)members)
                        {
                            DirectoryEntry memberEntry = new DirectoryEntry(member);
                            // Case-sensitive comparison with "User", so only members whose class
                            // reads exactly so are kept.
                            if (this.OBJECT_USER.Equals(memberEntry.SchemaClassName))
                            {
                                // The value is the found group entry's name, not the text passed
                                // in.
                                userList.Add(memberEntry.Name, groupEntry.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return userList;
        }

        /// <summary>
        /// Loads each listed user without the existence check, as the names come from the group
        /// listing; one failing user fails the whole list.
        /// </summary>
        private IList<UserObject> ListWorkgroupUserObject(IList<string> groups)
        {
            IList<UserObject> users = null;

            try
            {
                IDictionary<string, string> userList = ListWorkgroupUser(groups);

                users = new List<UserObject>();

                foreach (KeyValuePair<string, string> principal in userList)
                {
                    IDictionary<string, string> props = LoadWorkgroupUserProperties(principal.Value, principal.Key, false);

                    UserObject user = PrepareWorkgroupUserObject(props);
                    users.Add(user);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return users;
        }

        /// <summary>
        /// Same as the list form, for one group.
        /// </summary>
        private IList<UserObject> ListWorkgroupUserObject(string group)
        {
            IList<UserObject> users = null;

            try
            {
                IDictionary<string, string> userList = ListWorkgroupUser(group);

                users = new List<UserObject>();

                foreach (KeyValuePair<string, string> principal in userList)
                {
                    IDictionary<string, string> props = LoadWorkgroupUserProperties(principal.Value, principal.Key, false);

                    UserObject user = PrepareWorkgroupUserObject(props);
                    users.Add(user);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LIST_EXCEPTION_MSG, ex);
            }

            return users;
        }

        /// <summary>
        /// Returns null unless the user is a member of the group; the user is looked up in the
        /// group's member list rather than searched directly.
        /// </summary>
        private UserObject LoadWorkgroupUserObject(string group, string username)
        {
            UserObject userObject = null;

            try
            {
                IDictionary<string, string> users = ListWorkgroupUser(group);
                if (!users.ContainsKeyIgnoreCase(username))
                {
                    return userObject;
                }

                // The ignore-case match lets "ADMIN" find the member "Admin", whose stored
                // spelling is then used for the load.
                KeyValuePair<string, string> principal = users.First(t => t.Key.Equals(username, StringComparison.InvariantCultureIgnoreCase));

                IDictionary<string, string> props = LoadWorkgroupUserProperties(principal.Value, principal.Key, false);

                userObject = PrepareWorkgroupUserObject(props);
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LOAD_OBJECT_EXCEPTION_MSG, ex);
            }

            return userObject;
        }

        private IDictionary<string, string> LoadWorkgroupUserProperties(string group, string username)
        {
            return LoadWorkgroupUserProperties(group, username, true);
        }

        /// <summary>
        /// With checkForExistence false the user must exist, since Find is then called directly.
        /// </summary>
        private IDictionary<string, string> LoadWorkgroupUserProperties(string group, string username, bool checkForExistence)
        {
            IDictionary<string, string> props = null;

            try
            {
                props = new Dictionary<string, string>();

                // The placeholder holds Name, GroupName and Enabled as "False".
                if (checkForExistence && (!this.ExistsWorkgroupUser(username)))
                {
                    props.Add(this.ATTRIBUTE_NAME, username);
                    props.Add(this.ATTRIBUTE_GROUP, group);
                    props.Add(this.ATTRIBUTE_ENABLED, false.ToString());
                    return props;
                }

                using (DirectoryEntry user = this.userDirectory.Children.Find(username, OBJECT_USER))
                {
                    props = this.LoadWorkgroupUserProperties(group, user);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LOAD_PROPS_EXCEPTION_MSG, ex);
            }

            return props;
        }

        /// <summary>
        /// Copies every readable property as text and adds the group, the profile test and the
        /// disable and can't-change bits; unlike the domain load, the can't-change state comes from
        /// the flags.
        /// </summary>
        private IDictionary<string, string> LoadWorkgroupUserProperties(string group, DirectoryEntry user)
        {
            IDictionary<string, string> props = null;

            try
            {
                props = new Dictionary<string, string>();

                foreach (object name in user.Properties.PropertyNames)
                {
                    try
                    {
                        string key = name.ToString();
                        // Unreadable or null values are logged and skipped.
                        props.Add(key, user.Properties[key].Value.ToString());
                    }
                    catch (Exception ex1)
                    {
                        Console.Write(ex1.ToString());
                    }
                }

                props.Add(ATTRIBUTE_GROUP, group);
                // Only the presence of LastLogin is tested.
                bool profileExists = user.Properties.Contains(this.ATTRIBUTE_LAST_LOGIN);
                props.Add(ATTRIBUTE_PROFILE_EXISTS, profileExists.ToString());
                bool enabled = !this.GetUserFlag(user.Properties, AccountOptions.UF_ACCOUNT_DISABLE);
                props.Add(ATTRIBUTE_ENABLED, enabled.ToString());
                // Read from the UF_PASSWD_CANT_CHANGE bit, 0x40, of the flags.
                bool canNotChangePassword = this.GetUserFlag(user.Properties, AccountOptions.UF_PASSWD_CANT_CHANGE);
                props.Add(ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD, canNotChangePassword.ToString());
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_LOAD_PROPS_EXCEPTION_MSG, ex);
            }

            return props;
        }

        /// <summary>
        /// Any error from Find reports false, so a failed lookup looks the same as a missing user.
        /// </summary>
        private bool ExistsWorkgroupUser(string username)
        {
            bool exists;

            try
            {
                using (DirectoryEntry user = this.userDirectory.Children.Find(username, OBJECT_USER))
                {
                    exists = (user != null);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Creates a local user: password and attributes are set on the new entry and saved by one
        /// commit, then the flag bits are written, the user is added to the requested and local
        /// Users groups, and a profile is created by logging on. A failure after the first commit
        /// leaves the account in place.
        /// </summary>
        private void AddWorkgroupUser(string username, string password, string description, string display, string group, bool enabled, bool canNotChangePassword)
        {
            try
            {
                if (this.ExistsWorkgroupUser(username))
                {
                    throw new Melnozo.Win.Core.Exceptions.ValidationException(string.Format(this.WINDOWS_USER_ALREADY_EXISTS_VALIDATION_MSG, username));
                }

                // The child is new and not yet saved; the existence check above keeps Add from
                // meeting a taken name.
                using (DirectoryEntry user = this.userDirectory.Children.Add(username, OBJECT_USER))
                {
                    try
                    {
                        // The password is set before the first commit, which saves it along with
                        // the new account.
                        user.Invoke(this.ACTION_SET_PASSWORD, new object[] { password });
                    }
                    catch (TargetInvocationException ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                    }

                    // Put stores FullName and Description, which the commit below saves.
                    user.Invoke(this.ACTION_PUT, new object[] { this.ATTRIBUTE_FULL_NAME, display });
                    user.Invoke(this.ACTION_PUT, new object[] { this.ATTRIBUTE_DESCRIPTION, description });

                    user.CommitChanges();

                    // Get user account flags
                    string attributeName = GetUserFlagsAttribute(user.Properties);
                    // The flags are read back after the commit, so they are the values stored for
                    // the new account.
                    int bitFlags = GetUserFlagsValue(user.Properties, attributeName);

                    if (canNotChangePassword)
                    {
                        // Bits are only ever set here: with stored flags 513 (0x201),
                        // canNotChangePassword and a disabled request give 513 | 0x10240 | 2 =
                        // 66115 (0x10243). An enabled request never clears a disable bit already
                        // stored.
                        bitFlags |= (int)(AccountOptions.UF_NORMAL_ACCOUNT | AccountOptions.UF_PASSWD_CANT_CHANGE | AccountOptions.UF_PASSWD_NEVER_EXPIRES);
                    }
                    else
                    {
                        bitFlags |= (int)(AccountOptions.UF_NORMAL_ACCOUNT | AccountOptions.UF_PASSWD_NEVER_EXPIRES);
                    }

                    if (!enabled)
                    {
                        bitFlags |= (int)AccountOptions.UF_ACCOUNT_DISABLE;
                    }

                    // Written to the same attribute spelling that was read.
                    user.Properties[attributeName].Value = bitFlags;

                    user.CommitChanges();

                    // Add user to the group
                    try
                    {
                        this.AddWorkgroupUserToGroup(group, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG, ex);
                    }

                    // Add user to the users group by default
                    try
                    {
                        // Unlike the domain path, a failure adding the local Users group is
                        // thrown.
                        this.AddWorkgroupUserToGroup(GROUP_LOCAL_USERS, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG, ex);
                    }

                    // Create user profile
                    try
                    {
                        // Logs on interactively as the new user with the password given, so the
                        // profile is created for the new account.
                        this.CreateUserProfile(username, password);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_PROFILE_CREATE_EXCEPTION_MSG, ex);
                    }
                }
            }
            catch (Melnozo.Win.Core.Exceptions.ValidationException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.Win32Exception ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only the exception message is written here, not the whole exception.
                Console.Write(ex.Message);

                if (ex.Message.StartsWith(this.PASSWORD_POLICY_ERROR_DETECTION_PHRASE))
                {
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                }
                else
                {
                    throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
            }
        }

        /// <summary>
        /// Updates a local user; the login name is never changed, a blank password is left as it
        /// was, and flag bits are set or cleared one at a time based on their stored state.
        /// </summary>
        private void EditWorkgroupUser(string username, string password, string description, string display, string group, bool enabled, bool canNotChangePassword, bool configureProfile)
        {
            try
            {
                if (!this.ExistsWorkgroupUser(username))
                {
                    throw new Melnozo.Win.Core.Exceptions.ValidationException(string.Format(this.WINDOWS_USER_DOES_NOT_EXIST_VALIDATION_MSG, username));
                }

                using (DirectoryEntry user = this.userDirectory.Children.Find(username, OBJECT_USER))
                {
                    // Blank or null passwords skip SetPassword.
                    if (!string.IsNullOrWhiteSpace(password))
                    {
                        try
                        {
                            user.Invoke(this.ACTION_SET_PASSWORD, new object[] { password });
                        }
                        catch (TargetInvocationException ex)
                        {
                            Console.Write(ex.ToString());
                            throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                        }
                    }

                    // NOT ALLOWED TO CHANGE LOG IN NAME
                    user.Invoke(this.ACTION_PUT, new object[] { this.ATTRIBUTE_FULL_NAME, display });
                    // Like the FullName Put above, this has no blank check, unlike the domain
                    // edit, so empty values are written too.
                    user.Invoke(this.ACTION_PUT, new object[] { this.ATTRIBUTE_DESCRIPTION, description });

                    user.CommitChanges();

                    // Get user account flags
                    string attributeName = GetUserFlagsAttribute(user.Properties);
                    // Read after the commit above; each bit below is added or subtracted only
                    // after GetUserFlag reads its stored state, so += and -= act as set and clear.
                    int bitFlags = GetUserFlagsValue(user.Properties, attributeName);

                    // Set the enabled flag
                    if (!enabled)
                    {
                        if (!GetUserFlag(user.Properties, AccountOptions.UF_ACCOUNT_DISABLE))
                        {
                            bitFlags += (int)AccountOptions.UF_ACCOUNT_DISABLE;
                        }
                    }
                    else
                    {
                        if (GetUserFlag(user.Properties, AccountOptions.UF_ACCOUNT_DISABLE))
                        {
                            // For stored 66051 (0x10203) and enabled true, the disable bit is set
                            // and 2 is subtracted, giving 66049 (0x10201).
                            bitFlags -= (int)AccountOptions.UF_ACCOUNT_DISABLE;
                        }
                    }

                    // Set the can not change password flag
                    if (canNotChangePassword)
                    {
                        if (!GetUserFlag(user.Properties, AccountOptions.UF_PASSWD_CANT_CHANGE))
                        {
                            bitFlags += (int)AccountOptions.UF_PASSWD_CANT_CHANGE;
                        }
                        // The never-expires bit is added together with the can't-change bit when
                        // canNotChangePassword is set.
                        if (!GetUserFlag(user.Properties, AccountOptions.UF_PASSWD_NEVER_EXPIRES))
                        {
                            bitFlags += (int)AccountOptions.UF_PASSWD_NEVER_EXPIRES;
                        }
                    }
                    else
                    {
                        // Clearing canNotChangePassword removes only the can't-change bit; the
                        // never-expires bit stays as it was.
                        if (GetUserFlag(user.Properties, AccountOptions.UF_PASSWD_CANT_CHANGE))
                        {
                            bitFlags -= (int)AccountOptions.UF_PASSWD_CANT_CHANGE;
                        }
                    }

                    // Written to the same spelling that was read.
                    user.Properties[attributeName].Value = bitFlags;

                    user.CommitChanges();

                    // Add user to the group
                    try
                    {
                        this.AddWorkgroupUserToGroup(group, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG, ex);
                    }

                    // Add user to the users group by default
                    try
                    {
                        this.AddWorkgroupUserToGroup(GROUP_LOCAL_USERS, user);
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_ADD_TO_GROUP_EXCEPTION_MSG, ex);
                    }

                    // Create user profile
                    try
                    {
                        if (configureProfile)
                        {
                            // The profile logon uses the password argument, so the account's
                            // current password is needed here even when a blank password left it
                            // unchanged.
                            this.CreateUserProfile(username, password);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.Win32Exception(this.WINDOWS_USER_PROFILE_CREATE_EXCEPTION_MSG, ex);
                    }
                }
            }
            catch (Melnozo.Win.Core.Exceptions.ValidationException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.Win32Exception ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Console.Write(ex.ToString());

                if (ex.Message.StartsWith(this.PASSWORD_POLICY_ERROR_DETECTION_PHRASE))
                {
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                }
                else
                {
                    throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
            }
        }

        /// <summary>
        /// Verifies the password by an interactive logon on the computer; true when logon and token
        /// duplication succeed.
        /// </summary>
        private bool CheckWorkgroupPassword(string username, string password)
        {
            bool status = false;

            try
            {
                try
                {
                    this.LogonUser(this.DomainOrWorkgroup, username, password, LogonType.Interactive, LogonProvider.Default);
                    status = true;
                }
                catch (Win32Exception ex)
                {
                    Console.Write(ex.ToString());
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_DID_NOT_MATCH_EXCEPTION_MSG, ex);
                }

                // The token only proves the password, so it is released at once.
                this.LogoffUser(username);
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_CHECK_PASSWORD_EXCEPTION_MSG, ex);
            }

            return status;
        }

        /// <summary>
        /// Refuses the change when the can't-change bit is set, verifies the old password by
        /// logging on, then sets the new one.
        /// </summary>
        private void ChangeWorkgroupPassword(string username, string oldPassword, string newPassword)
        {
            try
            {
                // A missing user yields the placeholder without the flag key, so this check passes
                // and the logon below decides.
                IDictionary<string, string> userProps = this.LoadWorkgroupUserProperties(string.Empty, username);
                if (userProps.ContainsKey(this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD))
                {
                    if (bool.Parse(userProps[this.ATTRIBUTE_CAN_NOT_CHANGE_PASSWORD]))
                    {
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(this.WINDOWS_USER_CAN_NOT_CHANGE_PASSWORD_EXCEPTION_MSG);
                    }
                }

                try
                {
                    // The logon verifies the old password, since SetPassword below does not take
                    // it.
                    this.LogonUser(this.DomainOrWorkgroup, username, oldPassword, LogonType.Interactive, LogonProvider.Default);
                }
                catch (Win32Exception ex)
                {
                    Console.Write(ex.ToString());
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_DID_NOT_MATCH_EXCEPTION_MSG, ex);
                }

                this.LogoffUser(username);

                using (DirectoryEntry user = this.userDirectory.Children.Find(username, this.OBJECT_USER))
                {
                    try
                    {
                        // Runs through userDirectory's binding, not as the user.
                        user.Invoke(this.ACTION_SET_PASSWORD, new object[] { newPassword });
                        user.CommitChanges();
                    }
                    catch (TargetInvocationException ex)
                    {
                        Console.Write(ex.ToString());
                        throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                    }
                }
            }
            catch (Melnozo.Win.Core.Exceptions.SecurityException ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (Melnozo.Win.Core.Exceptions.Win32Exception ex)
            {
                Console.Write(ex.ToString());
                throw ex;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Console.Write(ex.ToString());

                if (ex.Message.StartsWith(this.PASSWORD_POLICY_ERROR_DETECTION_PHRASE))
                {
                    throw new Melnozo.Win.Core.Exceptions.SecurityException(WINDOWS_USER_PASSWORD_POLICY_EXCEPTION_MSG, ex);
                }
                else
                {
                    throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_SAVE_EXCEPTION_MSG, ex);
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.ToString());
                throw new Melnozo.Win.Core.Exceptions.Win32Exception(WINDOWS_USER_CHANGE_PASSWORD_EXCEPTION_MSG, ex);
            }
        }

        #endregion

        #region Common User Methods

        /// <summary>
        /// Logs on with the given credentials, duplicates the token into a primary token and stores
        /// it in hToken; throws System.ComponentModel.Win32Exception when either step fails. A
        /// previous hToken is overwritten, so LogoffUser must run between two logons.
        /// </summary>
        private void LogonUser(string domain, string username, string password, LogonType type, LogonProvider provider)
        {
            IntPtr userToken;

            // The password goes to unmanaged memory as UTF-16 text; CharSet.Auto selects the
            // Unicode entry point on Windows, which matches this encoding.
            IntPtr passwordPtr = Marshal.StringToHGlobalUni(password);

            bool loggedIn = LogonUser(username, domain, passwordPtr, (int)type, (int)provider, out userToken);

            // Freed right after the call, before its result is checked.
            Marshal.FreeHGlobal(passwordPtr);

            if (!loggedIn)
            {
                throw new Win32Exception(string.Format(WINDOWS_USER_LOGIN_EXCEPTION_MSG, username));
            }

            // The duplicate's handle is made inheritable and gets the default security descriptor
            // through the zero pointer.
            SecurityAttributes securityAttributes = new SecurityAttributes();
            securityAttributes.dwLength = Marshal.SizeOf(securityAttributes);
            securityAttributes.lpSecurityDescriptor = IntPtr.Zero;
            securityAttributes.bInheritHandle = true;

            IntPtr tokenDuplicate;

            // Asks for the Impersonation level and Primary token type with the widest access the
            // caller may hold.
            if (!DuplicateTokenEx(userToken, (int)DuplicateTokenDesiredAccess.MaximumAllowed, ref securityAttributes, (int)ImpersonationLevel.Impersonation, (int)TokenType.Primary, out tokenDuplicate))
            {
                throw new Win32Exception(string.Format(WINDOWS_USER_TOKEN_LOAD_EXCEPTION_MSG, username));
            }

            // The original logon token is closed once duplicated; only the duplicate is kept.
            CloseHandle(userToken);

            hToken = tokenDuplicate;
        }

        /// <summary>
        /// Loads the profile of the account behind hToken and keeps its handle in hProfile; throws
        /// when no logon is held or the load fails.
        /// </summary>
        private void LoadUserProfile(string username)
        {
            // Requires a prior LogonUser, the only method that sets hToken to a non-zero handle.
            if (hToken == IntPtr.Zero)
            {
                throw new Win32Exception(string.Format(WINDOWS_USER_IS_NOT_LOGGED_IN_EXCEPTION_MSG, username));
            }

            ProfileInfo pi = new ProfileInfo();

            pi.dwSize = Marshal.SizeOf(pi);
            // The username is the only name filled in; the path fields stay null.
            pi.lpUserName = username;
            pi.dwFlags = 1;
            if (!LoadUserProfile(hToken, ref pi))
            {
                throw new Win32Exception(string.Format(WINDOWS_USER_PROFILE_LOAD_EXCEPTION_MSG, username));
            }

            hProfile = pi.hProfile;
        }

        /// <summary>
        /// Reverts the thread to its own identity, unloads the profile if one is loaded, then
        /// closes the token; each handle is zeroed before its failure is thrown, so a second call
        /// does not repeat that release.
        /// </summary>
        private void LogoffUser(string username)
        {
            // Impersonate with a zero token ends any impersonation on the thread.
            WindowsIdentity.Impersonate(IntPtr.Zero);

            if ((hToken != IntPtr.Zero) && (hProfile != IntPtr.Zero))
            {
                bool isProfileUnloaded = UnloadUserProfile(hToken, hProfile);
                // Zeroed even when the unload fails.
                hProfile = IntPtr.Zero;
                if (!isProfileUnloaded)
                {
                    throw new Win32Exception(string.Format(WINDOWS_USER_LOGOUT_EXCEPTION_MSG, username));
                }
            }

            // The token is closed even when no profile was loaded, as after a password check.
            if (hToken != IntPtr.Zero)
            {
                bool isTokenClosed = CloseHandle(hToken);
                hToken = IntPtr.Zero;
                if (!isTokenClosed)
                {
                    throw new Win32Exception(string.Format(WINDOWS_USER_LOGOUT_EXCEPTION_MSG, username));
                }
            }
        }

        #endregion

        /// <summary>
        /// Read-only result of the list and load methods; the flag texts are parsed in the
        /// constructor.
        /// </summary>
        public class UserObject
        {
            public UserObject(string name, string fullName, string description, string group, string enabled, string canNotChangePassword, string profileExists)
            {
                this.Name = name;
                this.FullName = fullName;
                this.Description = description;
                this.Group = group;
                // A blank enabled text counts as true and a blank can't-change text as true, while
                // a blank profile text counts as false; any other text must read "True" or
                // "False", ignoring case, or bool.Parse throws.
                this.Enabled = string.IsNullOrWhiteSpace(enabled) ? true : bool.Parse(enabled);
                this.CanNotChangePassword = string.IsNullOrWhiteSpace(canNotChangePassword) ? true : bool.Parse(canNotChangePassword);
                this.ProfileExists = string.IsNullOrWhiteSpace(profileExists) ? false : bool.Parse(profileExists);
            }

            public string Name { get; private set; }

            public string FullName { get; private set; }

            public string Description { get; private set; }

            public string Group { get; private set; }

            public bool Enabled { get; private set; }

            public bool CanNotChangePassword { get; private set; }

            public bool ProfileExists { get; private set; }
        }

        /// <summary>
        /// The password is taken as a pointer so the caller owns and frees the unmanaged copy.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, IntPtr lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr hToken);

        /// <summary>
        /// Fills phNewToken with the duplicate handle on success.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, int dwDesiredAccess, ref SecurityAttributes lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        /// <summary>
        /// Passed by reference to DuplicateTokenEx; dwLength must hold the marshalled size, which
        /// LogonUser sets with Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityAttributes
        {
            public int dwLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Fills hProfile in the structure on success.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LoadUserProfile(IntPtr hToken, ref ProfileInfo lpProfileInfo);

        /// <summary>
        /// Takes the token and the profile handle from the same logon.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

        /// <summary>
        /// Used for both the original logon token and the stored duplicate.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Passed by reference to LoadUserProfile; dwSize must equal the marshalled size, set from
        /// Marshal.SizeOf, and hProfile comes back filled.
        /// </summary>
        public struct ProfileInfo
        {
            public int dwSize;
            public int dwFlags;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUserName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpProfilePath;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpDefaultPath;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpServerName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpPolicyPath;
            /// <summary>
            /// Profile handle returned by LoadUserProfile and copied into the hProfile field.
            /// </summary>
            public IntPtr hProfile;
        }
    }
}
