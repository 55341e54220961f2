/*
 * Tests UserWrapper on a computer's local accounts: listing and filtering groups, adding, listing,
 * loading and editing users, and checking or changing passwords. Each test builds a wrapper for a
 * named computer and disposes it; the last shows that the parameterless wrapper works on the local
 * machine while another computer name keeps its own accounts.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Melnozo.Win.Core.Classes;
using Melnozo.Win.Core.Exceptions;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// UserWrapper on a computer's local accounts (WinNT), against the directory and logon stand-ins.
    /// </summary>
    public class UserWrapperComputerTests : StoreTest
    {
        private const string Box = "OTHERBOX";

        [Fact]
        public void GroupsAreListedFilteredOrAllEnsuredAndFound()
        {
            // Created directly through the directory, outside UserWrapper, so it is not one of the
            // built-in groups.
            using (DirectoryEntry hidden = new DirectoryEntry("WinNT://" + Box + ",computer").Children.Add("SQLAdmins", "Group"))
            {
                hidden.CommitChanges();
            }

            using (var users = new UserWrapper(Box))
            {
                // Without the flag only the four built-in groups come back, in this order; with it
                // the extra group is appended.
                Assert.Equal(new[] { "Administrators", "Users", "Guests", "Remote Desktop Users" }, users.ListGroup());
                Assert.Equal(new[] { "Administrators", "Users", "Guests", "Remote Desktop Users", "SQLAdmins" }, users.ListGroup(true));
                // EnsureGroup keeps only entries that match the built-in list exactly, case
                // included: of Users, SQLAdmins, users, Nobody, Users only the two Users survive,
                // with the duplicate and order kept.
                Assert.Equal(new[] { "Users", "Users" }, users.EnsureGroup(new[] { "Users", "SQLAdmins", "users", "Nobody", "Users" }));
                Assert.True(users.ExistsGroup("Remote Desktop Users"));
                Assert.False(users.ExistsGroup("Nobody"));
            }
        }

        [Fact]
        public void AddUserCreatesTheAccountInItsGroupAndUsersWithItsProfile()
        {
            using (var users = new UserWrapper(Box))
            {
                // The account goes into the given group and into Users; the two trues make it
                // enabled and unable to change its password.
                users.AddUser("alice", "Secret1", "Accounts", "Alice Smith", "Remote Desktop Users", true, true);

                // Group and user name both match without regard to case, and the loaded object
                // carries the stored spellings.
                UserWrapper.UserObject alice = users.LoadUserObject("remote desktop users", "ALICE");
                Assert.Equal(new object[] { "alice", "Alice Smith", "Accounts", "Remote Desktop Users", true, true, true },
                    new object[] { alice.Name, alice.FullName, alice.Description, alice.Group, alice.Enabled, alice.CanNotChangePassword, alice.ProfileExists });
                // UF_NORMAL_ACCOUNT | UF_PASSWD_CANT_CHANGE | UF_PASSWD_NEVER_EXPIRES over a new account's 513.
                Assert.Equal("66113", users.LoadUserProperties("Users", "alice")["UserFlags"]);
                // ListUser maps each account name to the group it was found in.
                Assert.Equal("Users", users.ListUser("Users")["alice"]);
                Assert.True(users.ExistsUser("alice"));
                Assert.True(users.CheckPassword("alice", "Secret1"));

                // With enabled false the new account loads as disabled.
                users.AddUser("bob", "Secret2", string.Empty, "Bob", "Users", false, false);
                Assert.False(users.LoadUserObject("Users", "bob").Enabled);
            }
        }

        [Fact]
        public void AddUserRefusesAnExistingNameAndABlankPassword()
        {
            using (var users = new UserWrapper(Box))
            {
                users.AddUser("alice", "Secret1", string.Empty, "Alice", "Users", true, false);

                // The duplicate check ignores case, while the message quotes the name as passed.
                var exists = Assert.Throws<ValidationException>(() => users.AddUser("Alice", "Secret2", string.Empty, "Alice", "Users", true, false));
                Assert.Equal("User \"Alice\" already exists in server.", exists.Message);

                // A single space fails the policy check and leaves no account behind.
                var policy = Assert.Throws<SecurityException>(() => users.AddUser("bob", " ", string.Empty, "Bob", "Users", true, false));
                Assert.Equal("User password does not meet Windows password policy requirements.", policy.Message);
                Assert.False(users.ExistsUser("bob"));

                // An unknown group surfaces as a Win32Exception with this message.
                var group = Assert.Throws<Win32Exception>(() => users.AddUser("carol", "Secret3", string.Empty, "Carol", "Nobody", true, false));
                Assert.Equal("Error occured while adding user to group.", group.Message);
            }
        }

        [Fact]
        public void UsersAreListedByGroupsWithTheirObjectsFilteredAndLoaded()
        {
            using (var users = new UserWrapper(Box))
            {
                users.AddUser("alice", "Secret1", string.Empty, "Alice Smith", "Administrators", true, false);
                users.AddUser("bob", "Secret2", string.Empty, "Bob Jones", "Remote Desktop Users", true, false);
                // A null password keeps the old one; bob is now disabled, which the fal filter
                // below relies on.
                users.EditUser("bob", null, string.Empty, "Bob Jones", "Remote Desktop Users", false, false, false);

                // The first group a user is found in wins.
                IDictionary<string, string> byGroup = users.ListUser(new[] { "Administrators", "Users" });
                // alice is in both Administrators and Users, but Administrators is asked first, so
                // she maps to it.
                Assert.Equal(new[] { "alice", "bob" }, byGroup.Keys.OrderBy(t => t));
                Assert.Equal(new[] { "Administrators", "Users" }, new[] { byGroup["alice"], byGroup["bob"] });

                Assert.Equal(new[] { "alice", "bob" }, users.ListUserObject(new[] { "Users" }).Select(t => t.Name).OrderBy(t => t));
                // The filter ignores case and reads the full name, so JONES picks bob across both
                // groups.
                Assert.Equal(new[] { "bob" }, users.ListUserObject(new[] { "Administrators", "Remote Desktop Users" }, "JONES").Select(t => t.Name));
                // The filter also reads the enabled flag as text, so fal matches the disabled
                // bob's False.
                Assert.Equal(new[] { "bob" }, users.ListUserObject("Users", "fal").Select(t => t.Name));
                Assert.Equal(new[] { "alice" }, users.ListUserObject("Administrators").Select(t => t.Name));
                Assert.Empty(users.ListUserObject("Users", "nobody"));

                // A user outside the given group gives null, while an unknown group throws.
                Assert.Null(users.LoadUserObject("Administrators", "bob"));
                Assert.Throws<Win32Exception>(() => users.ListUser("Nobody"));
            }
        }

        [Fact]
        public void LoadUserPropertiesGivesAStubForAnUnknownUser()
        {
            using (var users = new UserWrapper(Box))
            {
                Assert.False(users.ExistsUser("ghost"));
                // The stub holds exactly these three entries: the name and group asked for, and
                // Enabled False.
                Assert.Equal(new Dictionary<string, string> { { "Name", "ghost" }, { "GroupName", "Users" }, { "Enabled", "False" } },
                    users.LoadUserProperties("Users", "ghost"));
            }
        }

        [Fact]
        public void EditUserChangesEachFlagOnceAndTheRest()
        {
            using (var users = new UserWrapper(Box))
            {
                users.AddUser("alice", "Secret1", "Accounts", "Alice Smith", "Users", true, false);
                // 66049 is 513 plus the never-expires 65536, without the 64 of can-not-change,
                // since that flag was off here.
                Assert.Equal("66049", users.LoadUserProperties("Users", "alice")["UserFlags"]);

                // Passing the same flags twice shows they are set, not toggled; the null password
                // in the second edit keeps Secret2.
                users.EditUser("alice", "Secret2", "Sales", "Alice Jones", "Administrators", false, true, true);
                users.EditUser("alice", null, "Sales", "Alice Jones", "Administrators", false, true, false);

                UserWrapper.UserObject alice = users.LoadUserObject("Administrators", "alice");
                Assert.Equal(new object[] { "Alice Jones", "Sales", false, true, true },
                    new object[] { alice.FullName, alice.Description, alice.Enabled, alice.CanNotChangePassword, alice.ProfileExists });
                // 66115 is 66113 plus 2, the disabled bit; Users still finds her because AddUser
                // put her there.
                Assert.Equal("66115", users.LoadUserProperties("Users", "alice")["UserFlags"]);
                Assert.True(users.CheckPassword("alice", "Secret2"));

                // Clearing can-not-change removes only its bit; never-expires stays.
                users.EditUser("alice", " ", "Sales", "Alice Jones", "Users", true, false, false);
                // The edit above passed a space as the password, which keeps Secret2 here, though
                // a space fails the policy in AddUser; the flags are back to 66049.
                Assert.Equal("66049", users.LoadUserProperties("Users", "alice")["UserFlags"]);
                Assert.True(users.CheckPassword("alice", "Secret2"));

                var missing = Assert.Throws<ValidationException>(() => users.EditUser("ghost", "Secret1", string.Empty, string.Empty, "Users", true, false, false));
                Assert.Equal("User \"ghost\" does not exist in server.", missing.Message);
            }
        }

        [Fact]
        public void CheckPasswordTellsTheRightPasswordFromAWrongOne()
        {
            using (var users = new UserWrapper(Box))
            {
                users.AddUser("alice", "Secret1", string.Empty, "Alice", "Users", true, false);

                // The name matches without regard to case but the password does not, and an
                // unknown account gives false rather than an exception.
                Assert.True(users.CheckPassword("ALICE", "Secret1"));
                Assert.False(users.CheckPassword("alice", "secret1"));
                Assert.False(users.CheckPassword("ghost", "Secret1"));
            }
        }

        [Fact]
        public void ChangePasswordNeedsTheOldPasswordAndAChangeableAccount()
        {
            using (var users = new UserWrapper(Box))
            {
                users.AddUser("alice", "Secret1", string.Empty, "Alice", "Users", true, false);
                users.AddUser("bob", "Secret2", string.Empty, "Bob", "Users", true, true);

                users.ChangePassword("alice", "Secret1", "Better1");
                Assert.True(users.CheckPassword("alice", "Better1"));
                Assert.False(users.CheckPassword("alice", "Secret1"));

                // The old password is checked against the current one, so after the change Secret1
                // is wrong.
                var wrong = Assert.Throws<SecurityException>(() => users.ChangePassword("alice", "Secret1", "Other1"));
                Assert.Equal("User credentials did not match.", wrong.Message);
                // bob was added unable to change his password, which refuses the change even with
                // the right old password.
                var locked = Assert.Throws<SecurityException>(() => users.ChangePassword("bob", "Secret2", "Other2"));
                Assert.Equal("User is not allowed to change the password.", locked.Message);
                var blank = Assert.Throws<SecurityException>(() => users.ChangePassword("alice", "Better1", string.Empty));
                Assert.Equal("User password does not meet Windows password policy requirements.", blank.Message);
                // The failed attempts left the password as it was.
                Assert.True(users.CheckPassword("alice", "Better1"));
            }
        }

        [Fact]
        public void TheLocalMachineIsTheDefaultComputer()
        {
            using (var users = new UserWrapper())
            {
                users.AddUser("alice", "Secret1", string.Empty, "Alice", "Users", true, false);
            }

            // The default wrapper works on the local machine, and its name in lower case reaches
            // the same accounts.
            using (var users = new UserWrapper(Environment.MachineName.ToLowerInvariant()))
            {
                Assert.Equal(new[] { "alice" }, users.ListUser("Users").Keys);
                Assert.True(users.CheckPassword("alice", "Secret1"));
            }

            using (var users = new UserWrapper(Box))
            {
                // Accounts made on the local machine are not seen on another computer name.
                Assert.False(users.ExistsUser("alice"));
            }
        }
    }
}
