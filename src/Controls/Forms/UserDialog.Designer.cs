namespace Melnozo.Win.Core.Controls.Forms
{
    partial class UserDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserDialog));
            this.panel1 = new System.Windows.Forms.Panel();
            this.cmbSource = new System.Windows.Forms.ComboBox();
            this.txtServer = new TextBoxEx();
            this.txtSearch = new TextBoxEx();
            this.panel2 = new System.Windows.Forms.Panel();
            this.cmbUser = new System.Windows.Forms.ComboBox();
            this.lblUser = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lstvGroup = new ListViewEx();
            this.lstvUser = new ListViewEx();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colDisplay = new System.Windows.Forms.ColumnHeader();
            this.colEnabled = new System.Windows.Forms.ColumnHeader();
            this.imageListGroups = new System.Windows.Forms.ImageList(this.components);
            this.imageListUsers = new System.Windows.Forms.ImageList(this.components);
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.cmbSource);
            this.panel1.Controls.Add(this.txtServer);
            this.panel1.Controls.Add(this.txtSearch);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(1, 1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(682, 50);
            this.panel1.TabIndex = 0;
            // 
            // cmbSource
            // 
            this.cmbSource.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSource.FormattingEnabled = true;
            this.cmbSource.Items.AddRange(new object[] {
            "Workgroup (Local)",
            "Domain (Central)"});
            this.cmbSource.Location = new System.Drawing.Point(3, 13);
            this.cmbSource.Name = "cmbSource";
            this.cmbSource.Size = new System.Drawing.Size(181, 21);
            this.cmbSource.TabIndex = 0;
            // 
            // txtServer
            // 
            this.txtServer.Hint = "";
            this.txtServer.Location = new System.Drawing.Point(190, 13);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(176, 20);
            this.txtServer.TabIndex = 1;
            // 
            // txtSearch
            // 
            this.txtSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSearch.Hint = "Search";
            this.txtSearch.Location = new System.Drawing.Point(503, 13);
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Size = new System.Drawing.Size(176, 20);
            this.txtSearch.TabIndex = 2;
            this.txtSearch.TextChanged += new System.EventHandler(this.txtSearch_TextChanged);
            this.txtSearch.Enter += new System.EventHandler(this.txtSearch_Enter);
            this.txtSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtSearch_KeyDown);
            this.txtSearch.Leave += new System.EventHandler(this.txtSearch_Leave);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.cmbUser);
            this.panel2.Controls.Add(this.lblUser);
            this.panel2.Controls.Add(this.btnCancel);
            this.panel2.Controls.Add(this.btnOK);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(1, 410);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(682, 50);
            this.panel2.TabIndex = 2;
            // 
            // cmbUser
            // 
            this.cmbUser.FormattingEnabled = true;
            this.cmbUser.Location = new System.Drawing.Point(125, 16);
            this.cmbUser.Name = "cmbUser";
            this.cmbUser.Size = new System.Drawing.Size(345, 21);
            this.cmbUser.TabIndex = 1;
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(58, 19);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(61, 13);
            this.lblUser.TabIndex = 0;
            this.lblUser.Text = "User name:";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(587, 13);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(496, 13);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(85, 25);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(1, 51);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.lstvGroup);
            this.splitContainer1.Panel1MinSize = 150;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.lstvUser);
            this.splitContainer1.Panel2MinSize = 200;
            this.splitContainer1.Size = new System.Drawing.Size(682, 359);
            this.splitContainer1.SplitterDistance = 186;
            this.splitContainer1.TabIndex = 1;
            this.splitContainer1.TabStop = false;
            // 
            // lstvGroup
            // 
            this.lstvGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstvGroup.FullRowSelect = true;
            this.lstvGroup.HideSelection = false;
            this.lstvGroup.IgnoreBlankAreaClicks = true;
            this.lstvGroup.LabelWrap = false;
            this.lstvGroup.Location = new System.Drawing.Point(0, 0);
            this.lstvGroup.MultiSelect = false;
            this.lstvGroup.Name = "lstvGroup";
            this.lstvGroup.SelectedItem = null;
            this.lstvGroup.Size = new System.Drawing.Size(186, 359);
            this.lstvGroup.TabIndex = 0;
            this.lstvGroup.UseCompatibleStateImageBehavior = false;
            this.lstvGroup.Click += new System.EventHandler(this.lstvGroup_Click);
            this.lstvGroup.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.lstvGroup_PreviewKeyDown);
            // 
            // lstvUser
            // 
            this.lstvUser.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colDisplay,
            this.colEnabled});
            this.lstvUser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstvUser.FullRowSelect = true;
            this.lstvUser.HideSelection = false;
            this.lstvUser.IgnoreBlankAreaClicks = true;
            this.lstvUser.Location = new System.Drawing.Point(0, 0);
            this.lstvUser.MultiSelect = false;
            this.lstvUser.Name = "lstvUser";
            this.lstvUser.SelectedItem = null;
            this.lstvUser.Size = new System.Drawing.Size(492, 359);
            this.lstvUser.TabIndex = 0;
            this.lstvUser.UseCompatibleStateImageBehavior = false;
            this.lstvUser.View = System.Windows.Forms.View.Details;
            this.lstvUser.SelectedIndexChanged += new System.EventHandler(this.lstvUser_SelectedIndexChanged);
            this.lstvUser.Click += new System.EventHandler(this.lstvUser_Click);
            this.lstvUser.DoubleClick += new System.EventHandler(this.lstvUser_DoubleClick);
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 150;
            // 
            // colDisplay
            // 
            this.colDisplay.Text = "Display";
            this.colDisplay.Width = 150;
            // 
            // colEnabled
            // 
            this.colEnabled.Text = "Enabled";
            // 
            // imageListGroups
            // 
            this.imageListGroups.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListGroups.ImageStream")));
            this.imageListGroups.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListGroups.Images.SetKeyName(0, "OtherUsers.png");
            this.imageListGroups.Images.SetKeyName(1, "Administrators.png");
            this.imageListGroups.Images.SetKeyName(2, "RemoteDesktopUsers.png");
            // 
            // imageListUsers
            // 
            this.imageListUsers.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListUsers.ImageStream")));
            this.imageListUsers.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListUsers.Images.SetKeyName(0, "User.ico");
            // 
            // UserDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(684, 461);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(700, 500);
            this.Name = "UserDialog";
            this.Padding = new System.Windows.Forms.Padding(1);
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Users";
            this.Load += new System.EventHandler(this.UserDialog_Load);
            this.Shown += new System.EventHandler(this.UserDialog_Shown);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private ListViewEx lstvGroup;
        private ListViewEx lstvUser;
        private System.Windows.Forms.Label lblUser;
        private TextBoxEx txtSearch;
        private TextBoxEx txtServer;
        private System.Windows.Forms.ComboBox cmbUser;
        private System.Windows.Forms.ImageList imageListGroups;
        private System.Windows.Forms.ImageList imageListUsers;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colEnabled;
        private System.Windows.Forms.ColumnHeader colDisplay;
        private System.Windows.Forms.ComboBox cmbSource;
    }
}
