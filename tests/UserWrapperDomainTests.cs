/*
 * Tests UserWrapper against a directory domain: groups and users listed through the domain root,
 * account creation, the stub for unknown users, edits to status, names and password, and password
 * changes. Domain builds the same four-argument wrapper for each test, and AddGroup creates groups
 * straight in the directory where a test needs one.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Melnozo.Win.Core.Classes;
using Melnozo.Win.Core.Exceptions;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// UserWrapper on an Active Directory domain (LDAP), against the directory and logon stand-ins.
    /// </summary>
    public class UserWrapperDomainTests : StoreTest
    {
        private static UserWrapper Domain()
        {
            return new UserWrapper("corp.example", "administrator", "Admin1", "Staff");
        }

        private static void AddGroup(string name)
        {
            // Made directly under the domain root by its CN, outside UserWrapper.
            using (DirectoryEntry group = new DirectoryEntry("LDAP://corp.example").Children.Add("CN=" + name, "group"))
            {
                group.CommitChanges();
            }
        }

        [Fact]
        public void GroupsAndUsersAreListedThroughTheDomainRoot()
        {
            AddGroup("Helpdesk");
            using (UserWrapper users = Domain())
            {
                users.AddUser("bob", "Secret2", "Engineer", "Bob Jones", "Helpdesk", true, false);

                // The group listing runs through the WinNT code against the root, which names its
                // children by their RDNs and holds only the groups made directly under it.
                Assert.Equal(new[] { "CN=Domain Users", "CN=Helpdesk" }, users.ListGroup(true));
                // The listing names it CN=Domain Users, so the plain name matches nothing and
                // EnsureGroup returns empty.
                Assert.Empty(users.EnsureGroup(new[] { "Domain Users" }));
                // ExistsGroup, in contrast, takes the plain name.
                Assert.True(users.ExistsGroup("Helpdesk"));
                Assert.False(users.ExistsGroup("Nobody"));

                // Users are found through the directory search, by their account names.
                Assert.Equal(new Dictionary<string, string> { { "bob", "Helpdesk" } }, users.ListUser(new[] { "Helpdesk", "Domain Users" }));
                // bob is in Helpdesk and Domain Users; Helpdesk was asked first, so the map above
                // gives it, and the object loaded from Helpdesk reports that group.
                UserWrapper.UserObject bob = users.ListUserObject("Helpdesk").Single();
                Assert.Equal(new object[] { "bob", "Bob Jones", "Helpdesk", true }, new object[] { bob.Name, bob.FullName, bob.Group, bob.Enabled });
                // An unknown group in the list does not throw here, unlike ListUser on a computer,
                // and the filter ignores case.
                Assert.Equal(new[] { "bob" }, users.ListUserObject(new[] { "Nobody", "Domain Users" }, "jones").Select(t => t.Name));
            }
        }

        [Fact]
        public void AddUserCreatesTheAccountUnderItsNodeInItsGroupAndDomainUsers()
        {
            AddGroup("Helpdesk");
            using (UserWrapper users = Domain())
            {
                users.AddUser("bob", "Secret2", "Engineer", "Bob Jones", "Helpdesk", true, true);

                // The user name matches without regard to case.
                UserWrapper.UserObject bob = users.LoadUserObject("Helpdesk", "BOB");
                Assert.Equal(new object[] { "bob", "Bob Jones", "Helpdesk", true, true, true },
                    new object[] { bob.Name, bob.FullName, bob.Group, bob.Enabled, bob.CanNotChangePassword, bob.ProfileExists });
                // givenName and sn come from splitting the full name at its space; the description
                // is stored as given.
                IDictionary<string, string> props = users.LoadUserProperties("Helpdesk", "bob");
                // UF_NORMAL_ACCOUNT | UF_PASSWD_NEVER_EXPIRES, without UF_PASSWD_NOT_REQD once the
                // password is set.
                Assert.Equal(new[] { "66048", "Bob", "Jones", "Engineer", "Engineer" },
                    new[] { props["userAccountControl"], props["givenName"], props["sn"], props["description"], bob.Description });
                // AddUser also puts the account in Domain Users, where it is the only member.
                Assert.Equal("bob", users.ListUser("Domain Users").Single().Key);
                Assert.Equal("Helpdesk", users.ListUser("Helpdesk")["bob"]);
                Assert.True(users.ExistsUser("bob"));

                // The duplicate check ignores case, and an empty password fails the policy check.
                Assert.Throws<ValidationException>(() => users.AddUser("Bob", "Secret3", string.Empty, "Bob", "Helpdesk", true, false));
                var policy = Assert.Throws<SecurityException>(() => users.AddUser("carol", string.Empty, string.Empty, "Carol", "Helpdesk", true, false));
                Assert.Equal("User password does not meet Windows password policy requirements.", policy.Message);
            }
        }

        [Fact]
        public void LoadUserPropertiesGivesAStubForAnUnknownUser()
        {
            using (UserWrapper users = Domain())
            {
                Assert.False(users.ExistsUser("ghost"));
                // Unlike the computer stub, the third entry is named UserAccountControl, still
                // holding False.
                Assert.Equal(new Dictionary<string, string> { { "Name", "ghost" }, { "GroupName", "Helpdesk" }, { "UserAccountControl", "False" } },
                    users.LoadUserProperties("Helpdesk", "ghost"));
                Assert.Null(users.LoadUserObject("Helpdesk", "ghost"));
            }
        }

        [Fact]
        public void EditUserChangesStatusRulesNamesAndPassword()
        {
            using (UserWrapper users = Domain())
            {
                users.AddUser("bob", "Secret2", "Engineer", "Bob Jones", "Domain Users", true, true);
                // Clearing can-not-change here also drops the 65536 seen in 66048, so 514 below is
                // 512 plus 2 for the disabled account.
                users.EditUser("bob", "Better2", "Manager", "Robert Jones", "Domain Users", false, false, true);

                UserWrapper.UserObject bob = users.LoadUserObject("Domain Users", "bob");
                Assert.Equal(new object[] { "Robert Jones", "Manager", false, false }, new object[] { bob.FullName, bob.Description, bob.Enabled, bob.CanNotChangePassword });
                IDictionary<string, string> props = users.LoadUserProperties("Domain Users", "bob");
                // givenName now follows the new full name.
                Assert.Equal(new[] { "514", "Robert", "Manager" }, new[] { props["userAccountControl"], props["givenName"], props["description"] });
                Assert.True(users.CheckPassword("bob", "Better2"));
                Assert.False(users.CheckPassword("bob", "Secret2"));

                // Enabling with can-not-change set restores 66048, and CanNotChangePassword reads
                // true again.
                users.EditUser("bob", null, null, null, "Domain Users", true, true, false);
                Assert.Equal("66048", users.LoadUserProperties("Domain Users", "bob")["userAccountControl"]);
                Assert.True(users.LoadUserObject("Domain Users", "bob").CanNotChangePassword);

                Assert.Throws<ValidationException>(() => users.EditUser("ghost", null, null, null, "Domain Users", true, false, false));
            }
        }

        [Fact]
        public void ChangePasswordNeedsTheOldPasswordAndAChangeableAccount()
        {
            using (UserWrapper users = Domain())
            {
                users.AddUser("bob", "Secret2", string.Empty, "Bob Jones", "Domain Users", true, true);

                // Added unable to change its password, the account refuses even the right old
                // password.
                var locked = Assert.Throws<SecurityException>(() => users.ChangePassword("bob", "Secret2", "Better2"));
                Assert.Equal("User is not allowed to change the password.", locked.Message);

                // Clears the restriction and, with a null password, keeps Secret2, so only the
                // wrong old password is refused next.
                users.EditUser("bob", null, null, null, "Domain Users", true, false, false);
                var wrong = Assert.Throws<SecurityException>(() => users.ChangePassword("bob", "Wrong2", "Better2"));
                Assert.Equal("User credentials did not match.", wrong.Message);

                users.ChangePassword("bob", "Secret2", "Better2");
                // The account name matches without regard to case after the change.
                Assert.True(users.CheckPassword("BOB", "Better2"));
                Assert.False(users.CheckPassword("bob", "Secret2"));
            }
        }
    }
}
