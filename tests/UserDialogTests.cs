/*
 * Drives the UserDialog form on a live display over accounts seeded through UserWrapper: the group
 * and user lists, selection into the name box, typed names, the search filter and clicks on blank
 * list space. Open seeds accounts and shows the dialog, Get and Handle reach its named controls
 * and private handlers, and the Dialog subclass records warnings and errors so each test can
 * assert on them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Melnozo.Win.Core.Classes;
using Melnozo.Win.Core.Controls;
using Melnozo.Win.Core.Controls.Forms;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// The real UserDialog, shown over the directory stand-in; it needs an X display (Xvfb).
    /// </summary>
    public class UserDialogTests : StoreTest
    {
        /// <summary>
        /// Overrides both message hooks so tests read what the dialog reported from these lists
        /// instead of from shown messages.
        /// </summary>
        private sealed class Dialog : UserDialog
        {
            public readonly List<string> Warnings = new List<string>();
            public readonly List<Exception> Errors = new List<Exception>();

            protected override void ShowWarning(string message)
            {
                this.Warnings.Add(message);
            }

            protected override void ShowError(Exception ex)
            {
                this.Errors.Add(ex);
            }
        }

        /// <summary>
        /// Seeds three enabled accounts, then disables the third with EditUser so one row shows
        /// False in the enabled column. A null or empty workgroup seeds the local machine, which is
        /// the server the dialog shows when given no workgroup. The single DoEvents lets the form's
        /// load work run before the caller looks at the lists.
        /// </summary>
        private static Dialog Open(string workgroup)
        {
            using (var users = new UserWrapper(string.IsNullOrEmpty(workgroup) ? Environment.MachineName : workgroup))
            {
                users.AddUser("alice", "Secret1", string.Empty, "Alice Smith", "Administrators", true, false);
                users.AddUser("bob", "Secret2", string.Empty, "Bob Jones", "Users", true, false);
                users.AddUser("carol", "Secret3", string.Empty, "Carol White", "Users", true, false);
                users.EditUser("carol", null, string.Empty, "Carol White", "Users", false, false, false);
            }

            var dialog = new Dialog { MultiSelect = true, WorkgroupName = workgroup, WorkgroupDisplayGroups = new List<string> { "Administrators", "Remote Desktop Users" } };
            dialog.Show();
            Application.DoEvents();
            return dialog;
        }

        /// <summary>
        /// Find searches nested controls too; Single fails the test if the name is missing or
        /// repeated.
        /// </summary>
        private static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        private static void Handle(Form form, string handler, EventArgs e)
        {
            // The handlers are private to UserDialog, so they are invoked by reflection with the
            // form as sender, as the event would pass them.
            typeof(UserDialog).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, e });
        }

        private static string[] Names(ListView list)
        {
            return list.Items.Cast<ListViewItem>().Select(t => t.Text).ToArray();
        }

        [Fact]
        public void ItListsTheGroupsAndTheUsersOfTheServerItShows()
        {
            using (Dialog dialog = Open("OTHERBOX"))
            {
                var groups = Get<ListViewEx>(dialog, "lstvGroup");
                var users = Get<ListViewEx>(dialog, "lstvUser");
                Assert.Equal("OTHERBOX", Get<TextBoxEx>(dialog, "txtServer").Text);
                // Users comes first, then the display groups in the order Open gave them, each
                // with its own image index.
                Assert.Equal(new[] { "Users", "Administrators", "Remote Desktop Users" }, Names(groups));
                Assert.Equal(new[] { 0, 1, 2 }, groups.Items.Cast<ListViewItem>().Select(t => t.ImageIndex));
                // Three images, one per group, and a 16-pixel-wide form icon.
                Assert.Equal(new[] { 3, 16 }, new[] { groups.LargeImageList.Images.Count, dialog.Icon.Width });
                Assert.Equal("Users", groups.SelectedItem.Name);
                Assert.Equal(new[] { "alice", "bob", "carol" }, Names(users));
                // Column 1 holds the full name and column 2 the enabled flag as text.
                Assert.Equal(new[] { "Alice Smith", "True" }, new[] { users.Items[0].SubItems[1].Text, users.Items[0].SubItems[2].Text });

                // The click handler is run after the selection changes, so the user list follows
                // the new group: only the Administrators member remains, both in the list and in
                // the name box's items.
                groups.SelectedItem = groups.Items[1];
                Handle(dialog, "lstvGroup_Click", EventArgs.Empty);
                Assert.Equal(new[] { "alice" }, Names(users));
                Assert.Equal(new[] { "alice" }, Get<ComboBox>(dialog, "cmbUser").Items.Cast<string>());
                Assert.Empty(dialog.Errors);
            }
        }

        [Fact]
        public void ADomainNameListsThatDomainsUsers()
        {
            using (var domain = new UserWrapper("corp.example", "administrator", "Admin1", "Staff"))
            {
                domain.AddUser("dave", "Secret4", string.Empty, "Dave Brown", "Domain Users", true, false);
            }

            // A domain name instead of a workgroup makes the dialog show that domain in the server
            // box and list the domain's account.
            using (var dialog = new Dialog { DomainName = "corp.example" })
            {
                dialog.Show();
                Application.DoEvents();
                Assert.Equal("corp.example", Get<TextBoxEx>(dialog, "txtServer").Text);
                Assert.Equal(new[] { "dave" }, Names(Get<ListViewEx>(dialog, "lstvUser")));
                Assert.Empty(dialog.Errors);
            }
        }

        [Fact]
        public void PickingTwoUsersReturnsThem()
        {
            using (Dialog dialog = Open(null))
            {
                var users = Get<ListViewEx>(dialog, "lstvUser");
                Assert.Equal(Environment.MachineName, Get<TextBoxEx>(dialog, "txtServer").Text);
                // Each selected row's name is written into the name box in double quotes,
                // separated by a space.
                users.Items[0].Selected = true;
                users.Items[2].Selected = true;
                Assert.Equal("\"alice\" \"carol\"", Get<ComboBox>(dialog, "cmbUser").Text);

                Get<Button>(dialog, "btnOK").PerformClick();

                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // UsersInfo keeps the selection order and UserInfo is its first entry; the
                // disabled third account comes back with Enabled false.
                Assert.Equal(new[] { "alice", "carol" }, dialog.UsersInfo.Select(t => t.Name));
                Assert.Equal(new object[] { "Alice Smith", true }, new object[] { dialog.UserInfo.FullName, dialog.UserInfo.Enabled });
                Assert.False(dialog.UsersInfo[1].Enabled);
                Assert.Empty(dialog.Warnings);
            }
        }

        [Fact]
        public void ATypedNameThatIsNotListedKeepsTheDialogOpen()
        {
            using (Dialog dialog = Open("OTHERBOX"))
            {
                // Names match without regard to case, but one unknown name refuses the whole
                // entry: a single warning quotes the text as typed, nothing is returned and the
                // form stays up.
                Get<ComboBox>(dialog, "cmbUser").Text = "\"ALICE\" \"zed\"";
                Get<Button>(dialog, "btnOK").PerformClick();

                Assert.Contains("\"ALICE\" \"zed\"", dialog.Warnings.Single());
                Assert.Null(dialog.UsersInfo);
                Assert.True(dialog.Visible);
                Assert.NotEqual(DialogResult.OK, dialog.DialogResult);

                // The same upper-case name on its own resolves to the stored lower-case account
                // and closes with OK.
                Get<ComboBox>(dialog, "cmbUser").Text = "\"ALICE\"";
                Get<Button>(dialog, "btnOK").PerformClick();
                Assert.Equal("alice", dialog.UserInfo.Name);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
        }

        [Fact]
        public void AnEmptyUserBoxKeepsTheDialogOpenUntilCancel()
        {
            using (Dialog dialog = Open("OTHERBOX"))
            {
                // Empty text, spaces and quoted blanks are each ignored quietly: no warning, and
                // the form stays open.
                foreach (string text in new[] { string.Empty, "  ", "\"\" \" \"" })
                {
                    Get<ComboBox>(dialog, "cmbUser").Text = text;
                    Get<Button>(dialog, "btnOK").PerformClick();
                    Assert.True(dialog.Visible);
                }

                Assert.Empty(dialog.Warnings);
                Assert.Null(dialog.UsersInfo);

                Get<Button>(dialog, "btnCancel").PerformClick();
                Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
                Assert.Null(dialog.UserInfo);
            }
        }

        [Fact]
        public void TheSearchFilterNarrowsTheUsersOnReturnAndClearingItListsAll()
        {
            using (Dialog dialog = Open("OTHERBOX"))
            {
                var search = Get<TextBoxEx>(dialog, "txtSearch");
                var users = Get<ListViewEx>(dialog, "lstvUser");
                Assert.Equal(new[] { "Search", string.Empty }, new[] { search.Hint, search.Text });

                // Setting the text alone leaves the list as it was; only Return through the key
                // handler applies it.
                search.Text = "JONES";
                Assert.Equal(new[] { "alice", "bob", "carol" }, Names(users));
                // Matching ignores case and covers the full name column, so JONES finds bob.
                Handle(dialog, "txtSearch_KeyDown", new KeyEventArgs(Keys.Return));
                Assert.Equal(new[] { "bob" }, Names(users));

                // The enabled column is searched too, so false finds the disabled account.
                search.Text = "false";
                Handle(dialog, "txtSearch_KeyDown", new KeyEventArgs(Keys.Return));
                Assert.Equal(new[] { "carol" }, Names(users));

                // Clearing the text lists every account again without needing Return.
                search.Text = string.Empty;
                Assert.Equal(new[] { "alice", "bob", "carol" }, Names(users));
                Assert.Empty(dialog.Errors);
            }
        }

        [Fact]
        public void AClickOnTheBlankAreaOfAListKeepsItsSelection()
        {
            using (Dialog dialog = Open("OTHERBOX"))
            {
                var groups = Get<ListViewEx>(dialog, "lstvGroup");
                var users = Get<ListViewEx>(dialog, "lstvUser");
                // A row is selected first so the test can show that a blank-area click keeps it.
                users.Items[1].Selected = true;

                // A real click on the display, below the lists' last items (xdotool, under Xvfb).
                foreach (ListViewEx list in new[] { groups, users })
                {
                    // Ten pixels above the bottom edge lies below the last item of both lists, so
                    // the click hits no row.
                    Point blank = list.PointToScreen(new Point(list.Width / 2, list.Height - 10));
                    Process.Start("xdotool", string.Format("mousemove {0} {1} click 1", blank.X, blank.Y)).WaitForExit();
                    // Pumps messages for half a second so the form handles the real click before
                    // the next click or the asserts.
                    for (DateTime until = DateTime.Now.AddMilliseconds(500); DateTime.Now < until; System.Threading.Thread.Sleep(10))
                    {
                        Application.DoEvents();
                    }
                }

                Assert.Equal("Users", groups.SelectedItem.Name);
                Assert.Equal("bob", users.SelectedItem.Text);
                Assert.Equal("\"bob\"", Get<ComboBox>(dialog, "cmbUser").Text);
                Assert.Empty(dialog.Errors);
            }
        }
    }
}
