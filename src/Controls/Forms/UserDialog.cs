/*
 * Lets the caller pick one or more user accounts from either the local machine (workgroup) or a
 * domain, and hands them back through UsersInfo and UserInfo after the dialog closes with OK. When
 * the form is shown, a non-blank DomainName selects the domain source and otherwise the workgroup
 * source is used; the server box is filled in, and LoadDomainData or LoadWorkgroupData fills the
 * group list and then the user list for the preselected group through UserWrapper. Clicking a
 * group, pressing Return on a group, or pressing Return in the search box reloads that group's
 * users, filtered by the search text. Selected rows are copied into the user combo box as a quoted
 * list. OK splits that text back into names, matches each name against the loaded rows, and
 * returns the UserObject stored in each matching row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using Melnozo.Win.Core.Properties;
using Melnozo.Win.Core.Extensions;
using Melnozo.Win.Core.Classes;
using UserObject = Melnozo.Win.Core.Classes.UserWrapper.UserObject;

namespace Melnozo.Win.Core.Controls.Forms
{
    public partial class UserDialog : FormBase
    {
        #region Field

        /// <summary>
        /// These are indexes into cmbSource's items, which the designer orders as workgroup first
        /// and domain second. The handlers compare SelectedIndex with these values to choose
        /// between the domain and workgroup loaders.
        /// </summary>
        private readonly int DOMAIN_SELECTED = 1;
        private readonly int WORKGROUP_SELECTED = 0;

        #endregion

        #region Constructor

        public UserDialog():base(Resources.UserDialogTitle)
        {
            // The controls must exist before anything touches them. The name properties then start
            // as empty strings, so the blank checks in Shown and the source handler fall back to
            // the internal names.
            this.InitializeComponent();

            this.WorkgroupName = String.Empty;
            this.DomainName = String.Empty;
            this.SelectedGroupName = String.Empty;
        }

        #endregion

        #region Property

        public string Title
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        /// <summary>
        /// Forwards to the user list, which the designer sets to single selection. When this is
        /// true, MergeSelectedUsers joins every selected row into one quoted string, and OK can
        /// return several users.
        /// </summary>
        public bool MultiSelect
        {
            get { return this.lstvUser.MultiSelect; }
            set { this.lstvUser.MultiSelect = value; }
        }

        /// <summary>
        /// Used as the server for the workgroup source when WorkgroupName is blank, so the current
        /// machine's accounts are listed.
        /// </summary>
        public string InternalWorkgroupName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Used as the server when the domain source is picked in cmbSource while DomainName is
        /// blank.
        /// </summary>
        public string InternalDomainName
        {
            get { return "localhost.com"; }
        }

        /// <summary>
        /// Used as the workgroup server, trimmed. If it is blank, the machine name is used instead.
        /// </summary>
        public string WorkgroupName
        {
            get;
            set;
        }

        /// <summary>
        /// Names of the groups listed for the workgroup source. A null value is replaced with an
        /// empty list when the groups are loaded.
        /// </summary>
        public IList<string> WorkgroupDisplayGroups
        {
            get;
            set;
        }

        /// <summary>
        /// A non-blank value makes the dialog open on the domain source, with this name, trimmed,
        /// as the server.
        /// </summary>
        public string DomainName
        {
            get;
            set;
        }

        public IList<string> DomainDisplayGroups
        {
            get;
            set;
        }

        /// <summary>
        /// Key of the group to preselect when data loads. A name that matches no group item falls
        /// back to the first item in the list.
        /// </summary>
        public string SelectedGroupName
        {
            get;
            set;
        }

        /// <summary>
        /// Only btnOK_Click writes this. After Cancel it keeps whatever value it held before.
        /// </summary>
        public IList<UserObject> UsersInfo
        {
            get;
            private set;
        }

        public UserObject UserInfo
        {
            // For single selection: returns the first accepted user, or null when the list is null
            // or empty.
            get
            {
                if (this.UsersInfo == null || this.UsersInfo.Count <= 0)
                    return null;

                return this.UsersInfo[0];
            }
        }

        #endregion

        #region Private

        private string GetSelectedUsers()
        {
            return MergeSelectedUsers();
        }

        /// <summary>
        /// Builds the quoted form of the selection from every selected row with non-blank text. For
        /// example, rows "alice" and "bob" give "\"alice\" \"bob\" ", and the last character, a
        /// space, is then removed.
        /// </summary>
        private string MergeSelectedUsers()
        {
            if (this.lstvUser.SelectedItem == null)
            {
                return null;
            }

            StringBuilder buffer = new StringBuilder();
            foreach (ListViewItem item in this.lstvUser.SelectedItems)
            {
                if (!String.IsNullOrWhiteSpace(item.Text))
                {
                    buffer.AppendFormat("\"{0}\" ", item.Text);
                }
            }

            // If no selected row had text, the buffer is empty and Remove(-1, 1) throws. The catch
            // only writes the message, so selection stays empty and the method returns null.
            string selection = string.Empty;
            try
            {
                selection = buffer.Remove(buffer.Length - 1, 1).ToString();
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            } 

            if (!String.IsNullOrWhiteSpace(selection))
            {
                return selection;
            }

            return null;
        }

        private string[] SplitSelectedUsers()
        {
            if (String.IsNullOrWhiteSpace(this.cmbUser.Text))
            {
                return null;
            }

            // Splitting on the quote character turns "\"alice\" \"bob\"" into "alice", " " and
            // "bob", and the whitespace-only piece is dropped below. Text typed without quotes
            // stays whole: "alice bob" becomes one name.
            string[] selections = this.cmbUser.Text.Split("\"",StringSplitOptions.RemoveEmptyEntries);
            if (selections == null || selections.Length == 0)
            {
                return null;
            }

            IList<string> results = new List<string>();
            foreach (string username in selections)
            {
                if (!String.IsNullOrWhiteSpace(username))
                {
                    results.Add(username);
                }
            }

            if (results.Count > 0)
            {
                return results.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the group list. The default local-users item goes first unless the caller's
        /// list already names it, in which case the loop adds it in the caller's order.
        /// </summary>
        private void LoadWorkgroupGroups()
        {
            this.lstvGroup.Items.Clear();
            if (this.WorkgroupDisplayGroups == null)
                this.WorkgroupDisplayGroups = new List<string>();
            if (!this.WorkgroupDisplayGroups.Contains(Resources.LocalUsersKey))
                this.lstvGroup.Items.Add(Resources.LocalUsersKey, Resources.LocalUsersText, 0);
            
            foreach (string group in this.WorkgroupDisplayGroups)
            {
                // The image key comes from the group name with spaces removed. For example,
                // "Remote Desktop Users" gives "RemoteDesktopUsers.png", one of the keys set on
                // imageListGroups. Unknown names use image 0.
                string key = String.Format("{0}.png", group.Replace(" ", ""));
                int idx = this.imageListGroups.Images.IndexOfKey(key);
                if (idx<0)
                {
                    idx = 0;
                }
                this.lstvGroup.Items.Add(group, group, idx);
            }
        }

        private void LoadDomainGroups()
        {
            this.lstvGroup.Items.Clear();
            if (this.DomainDisplayGroups == null)
                this.DomainDisplayGroups = new List<string>();
            if (!this.DomainDisplayGroups.Contains(Resources.DomainUsersKey))
                this.lstvGroup.Items.Add(Resources.DomainUsersKey, Resources.DomainUsersText, 0);

            foreach (string group in this.DomainDisplayGroups)
            {
                string key = String.Format("{0}.png", group.Replace(" ", ""));
                int idx = this.imageListGroups.Images.IndexOfKey(key);
                if (idx < 0)
                {
                    idx = 0;
                }
                this.lstvGroup.Items.Add(group, group, idx);
            }
        }

        /// <summary>
        /// Clears both the user list and the combo suggestions, then queries the server named in
        /// txtServer. The wrapper is disposed by the using block before any rows are added. A group
        /// that does not exist gives an empty list, not an error.
        /// </summary>
        private void LoadWorkgroupUsers(string group)
        {
            this.lstvUser.Items.Clear();
            this.cmbUser.Items.Clear();

            //Workgroup
            IList<UserObject> adUsers = null;

            using (UserWrapper userWrapper = new UserWrapper(this.txtServer.Text))
            {
                if (userWrapper.ExistsGroup(group))
                {
                    adUsers = userWrapper.ListUserObject(group, this.txtSearch.Text);
                }
            }

            if (adUsers == null)
            {
                adUsers = new List<UserObject>();
            }

            foreach (UserObject adUser in adUsers)
            {
                // The row key and text are the account name, which btnOK_Click matches against.
                // The Tag keeps the UserObject that OK returns, and the subitems fill the Display
                // and Enabled columns.
                ListViewItem item = this.lstvUser.Items.Add(adUser.Name,adUser.Name, 0);
                item.SubItems.Add(adUser.FullName);
                item.SubItems.Add(adUser.Enabled.ToString());
                item.Tag = adUser;

                this.cmbUser.Items.Add(adUser.Name);
            }
        }

        /// <summary>
        /// Same flow as LoadWorkgroupUsers, except that the wrapper is built with the four-argument
        /// constructor.
        /// </summary>
        private void LoadDomainUsers(string group)
        {
            this.lstvUser.Items.Clear();
            this.cmbUser.Items.Clear();

            //Domain
            IList<UserObject> adUsers = null;

            // The domain shown in txtServer is bound with the current user's credentials; no OU
            // is needed, since nothing is created here.
            using (UserWrapper userWrapper = new UserWrapper(this.txtServer.Text, null, null, null))
            {
                if (userWrapper.ExistsGroup(group))
                {
                    adUsers = userWrapper.ListUserObject(group, this.txtSearch.Text);
                }
            }

            if (adUsers == null)
            {
                adUsers = new List<UserObject>();
            }

            foreach (UserObject adUser in adUsers)
            {
                ListViewItem item = this.lstvUser.Items.Add(adUser.Name, adUser.Name, 0);
                item.SubItems.Add(adUser.FullName);
                item.SubItems.Add(adUser.Enabled.ToString());
                item.Tag = adUser;

                this.cmbUser.Items.Add(adUser.Name);
            }
        }

        /// <summary>
        /// The groups must be loaded before the users, because the user query takes its group name
        /// from the item chosen here.
        /// </summary>
        private void LoadWorkgroupData()
        {
            this.lstvGroup.View = View.LargeIcon;
            this.lstvGroup.LargeImageList = this.imageListGroups;
            LoadWorkgroupGroups();

            this.lstvUser.View = View.Details;
            this.lstvUser.SmallImageList = this.imageListUsers;

            int idx = -1;
            if (this.lstvGroup.Items.Count > 0)
            {
                // For example, if SelectedGroupName matches the item at index 1, that group's
                // users are loaded. An empty or unknown name gives -1 from IndexOfKey, which falls
                // back to 0.
                idx = this.lstvGroup.Items.IndexOfKey(this.SelectedGroupName);
                if (idx < 0)
                {
                    idx = 0;
                }
                LoadWorkgroupUsers(this.lstvGroup.Items[idx].Name);
            }
            else
            {
                this.lstvUser.Items.Clear();
                this.cmbUser.Items.Clear();
            }

            if (idx >= 0)
            {
                // Marks the group whose users are now shown, so the handlers that read
                // lstvGroup.SelectedItem reload that same group.
                this.lstvGroup.SelectedItem = this.lstvGroup.Items[idx];
            }
        }

        /// <summary>
        /// Domain counterpart of LoadWorkgroupData. It has the same steps but uses the domain group
        /// and user loaders.
        /// </summary>
        private void LoadDomainData()
        {
            this.lstvGroup.View = View.LargeIcon;
            this.lstvGroup.LargeImageList = this.imageListGroups;
            LoadDomainGroups();

            this.lstvUser.View = View.Details;
            this.lstvUser.SmallImageList = this.imageListUsers;

            int idx = -1;
            if (this.lstvGroup.Items.Count > 0)
            {
                idx = this.lstvGroup.Items.IndexOfKey(this.SelectedGroupName);
                if (idx < 0)
                {
                    idx = 0;
                }
                LoadDomainUsers(this.lstvGroup.Items[idx].Name);
            }
            else
            {
                this.lstvUser.Items.Clear();
                this.cmbUser.Items.Clear();
            }

            if (idx >= 0)
            {
                this.lstvGroup.SelectedItem = this.lstvGroup.Items[idx];
            }
        }

        #endregion

        #region Event Handler

        private void UserDialog_Load(object sender, EventArgs e)
        {
            try
            {
                // Puts focus in the user combo so a name can be typed straight away.
                this.cmbUser.Select();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Loading happens in Shown, which WinForms raises after the form is first displayed, so
        /// the window is already visible while the wait cursor shows during the directory queries.
        /// </summary>
        private void UserDialog_Shown(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (!String.IsNullOrWhiteSpace(this.DomainName))
                {
                    this.cmbSource.SelectedIndex = this.DOMAIN_SELECTED;
                    if (String.IsNullOrWhiteSpace(this.DomainName))
                    {
                        this.txtServer.Text = this.InternalDomainName;
                    }
                    else
                    {
                        this.txtServer.Text = this.DomainName.Trim();
                    }
                    
                    LoadDomainData();
                }
                else
                {
                    this.cmbSource.SelectedIndex = this.WORKGROUP_SELECTED;
                    if (String.IsNullOrWhiteSpace(this.WorkgroupName))
                    {
                        this.txtServer.Text = this.InternalWorkgroupName;
                    }
                    else
                    {
                        this.txtServer.Text = this.WorkgroupName.Trim();
                    }

                    LoadWorkgroupData();
                }

                // The handler is attached only after SelectedIndex has been set above. Setting it
                // here therefore does not start a second load through
                // cmbSource_SelectedIndexChanged.
                this.cmbSource.SelectedIndexChanged += new EventHandler(cmbSource_SelectedIndexChanged);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Switching the source resets the server box and clears the search text, then rebuilds
        /// both lists. If the search box held text, clearing it raises txtSearch_TextChanged, which
        /// loads users once more before the Load*Data call.
        /// </summary>
        private void cmbSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (cmbSource.SelectedIndex == DOMAIN_SELECTED)
                {
                    if (String.IsNullOrWhiteSpace(this.DomainName))
                    {
                        this.txtServer.Text = this.InternalDomainName;
                        this.txtSearch.Text = string.Empty;
                    }
                    else
                    {
                        this.txtServer.Text = this.DomainName.Trim();
                        this.txtSearch.Text = string.Empty;
                    }

                    LoadDomainData();
                }
                else
                {
                    if (String.IsNullOrWhiteSpace(this.WorkgroupName))
                    {
                        this.txtServer.Text = this.InternalWorkgroupName;
                        this.txtSearch.Text = string.Empty;
                    }
                    else
                    {
                        this.txtServer.Text = this.WorkgroupName.Trim();
                        this.txtSearch.Text = string.Empty;
                    }

                    LoadWorkgroupData();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// While the search box has focus, the form has no AcceptButton, so Return reaches
        /// txtSearch_KeyDown and runs a search instead of pressing OK. Leave restores btnOK.
        /// </summary>
        private void txtSearch_Enter(object sender, EventArgs e)
        {
            try
            {
                this.AcceptButton = null;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void txtSearch_Leave(object sender, EventArgs e)
        {
            try
            {
                this.AcceptButton = this.btnOK;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Only an emptied box triggers a reload, which restores the unfiltered list; non-empty
        /// text waits for Return. If no group is selected, reading Name throws, and the catch
        /// reports it through ShowError.
        /// </summary>
        private void txtSearch_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(this.txtSearch.Text))
                {
                    this.Cursor = Cursors.WaitCursor;

                    if (cmbSource.SelectedIndex == DOMAIN_SELECTED)
                    {
                        LoadDomainUsers(this.lstvGroup.SelectedItem.Name);
                    }
                    else
                    {
                        LoadWorkgroupUsers(this.lstvGroup.SelectedItem.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {               
                if (e.KeyCode == Keys.Return)
                {
                    this.Cursor = Cursors.WaitCursor;

                    if (cmbSource.SelectedIndex == DOMAIN_SELECTED)
                    {
                        LoadDomainUsers(this.lstvGroup.SelectedItem.Name);
                    }
                    else
                    {
                        LoadWorkgroupUsers(this.lstvGroup.SelectedItem.Name);
                    }

                    // Marks the Return key as consumed by the search.
                    e.Handled = true;
                }            
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Return on the group list reloads the selected group's users. The wait cursor is set for
        /// every key and reset in finally.
        /// </summary>
        private void lstvGroup_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (e.KeyCode == Keys.Return)
                {
                    if (cmbSource.SelectedIndex == DOMAIN_SELECTED)
                    {
                        LoadDomainUsers(this.lstvGroup.SelectedItem.Name);
                    }
                    else
                    {
                        LoadWorkgroupUsers(this.lstvGroup.SelectedItem.Name);
                    }
                }        
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Each click reloads users for the group that is selected after the click, using the
        /// current search text.
        /// </summary>
        private void lstvGroup_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (cmbSource.SelectedIndex == DOMAIN_SELECTED)
                {
                    LoadDomainUsers(this.lstvGroup.SelectedItem.Name);
                }
                else
                {
                    LoadWorkgroupUsers(this.lstvGroup.SelectedItem.Name);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Copies the selection into the combo as quoted names. With no selection, the early return
        /// leaves the combo text unchanged, and finally still restores the cursor.
        /// </summary>
        private void lstvUser_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (this.lstvUser.SelectedItem == null)
                {
                    return;
                }

                this.cmbUser.Text = GetSelectedUsers();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private void lstvUser_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (this.lstvUser.SelectedItem == null)
                {
                    return;
                }

                this.cmbUser.Text = GetSelectedUsers();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// A double click copies the selection and then accepts it exactly as the OK button does.
        /// </summary>
        private void lstvUser_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (this.lstvUser.SelectedItem == null)
                {
                    return;
                }

                this.cmbUser.Text = GetSelectedUsers();               
                btnOK_Click(sender, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Closes with OK only when every name in the combo text matches a row in the user list. An
        /// empty text or an empty split result returns and leaves the dialog open.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                if (String.IsNullOrWhiteSpace(this.cmbUser.Text))
                {
                    return;
                }

                string[] selections= SplitSelectedUsers();
                if (selections == null || selections.Length==0)
                {
                    return;
                }

                IList<UserObject> selectedUsers = new List<UserObject>();
                foreach (string username in selections)
                {
                    ListViewItem foundItem = null;
                    foreach (ListViewItem item in this.lstvUser.Items)
                    {
                        // Matching ignores case and checks only the rows currently loaded, meaning
                        // the selected group after the search filter; the first matching row wins.
                        if (username.Equals(item.Text,StringComparison.InvariantCultureIgnoreCase))
                        {
                            foundItem = item;
                            selectedUsers.Add((UserObject)item.Tag);
                            break;
                        }
                    }

                    if (foundItem == null)
                    {
                        // Any name that matches no row stops the accept step with a warning that
                        // shows the whole combo text. The dialog stays open and UsersInfo is
                        // unchanged.
                        ShowWarning(String.Format(Resources.ValidationUserNotFound, this.cmbUser.Text, Environment.NewLine));
                        return;
                    }
                }

                if (selectedUsers.Count > 0)
                {
                    this.UsersInfo = selectedUsers;
                }
                else
                {
                    this.UsersInfo = null;
                }

                // DialogResult is set here because the designer gives btnOK no DialogResult of its
                // own.
                this.DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// btnCancel is also the form's CancelButton and carries DialogResult.Cancel from the
        /// designer. UsersInfo is not touched here.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;

                this.DialogResult = DialogResult.Cancel;
                Close();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        #endregion
    }
}
