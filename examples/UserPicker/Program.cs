using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Melnozo.Win.Core.Classes;
using Melnozo.Win.Core.Controls.Forms;

namespace UserPicker
{
    /// <summary>
    /// Adds the users given as name:password arguments that do not exist yet to this machine's
    /// Users group, lets the user pick users in the UserDialog and prints the picked ones.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            using (UserWrapper users = new UserWrapper())
            {
                foreach (string arg in args)
                {
                    string name = arg.Substring(0, arg.IndexOf(':'));
                    if (!users.ExistsUser(name))
                    {
                        users.AddUser(name, arg.Substring(arg.IndexOf(':') + 1), string.Empty, string.Empty, "Users", true, false);
                    }
                }
            }

            Application.EnableVisualStyles();
            using (UserDialog dialog = new UserDialog())
            {
                dialog.MultiSelect = true;
                dialog.WorkgroupDisplayGroups = new List<string> { "Administrators", "Remote Desktop Users" };
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    foreach (UserWrapper.UserObject user in dialog.UsersInfo)
                    {
                        Console.WriteLine("{0}\t{1}\t{2}", user.Name, user.FullName, user.Enabled);
                    }
                }
            }
        }
    }
}
