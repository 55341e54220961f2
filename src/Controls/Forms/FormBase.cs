using System;
using System.Windows.Forms;

namespace Melnozo.Win.Core.Controls.Forms
{
    /// <summary>
    /// The library's dialogs: a form with its title, which tells the user of errors and warnings
    /// in a message box.
    /// </summary>
    public class FormBase : Form
    {
        public FormBase(string title)
        {
            this.Text = title;
        }

        protected virtual void ShowError(Exception ex)
        {
            MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        protected virtual void ShowWarning(string message)
        {
            MessageBox.Show(this, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
