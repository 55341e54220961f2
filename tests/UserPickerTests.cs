/*
 * Runs the UserPicker example under mono with two account:password arguments, types a name into
 * its Users window with xdotool, and checks what it prints and that both accounts were created in
 * Users.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melnozo.Win.Core.Classes;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// The example, started as its README says, picked from with the keyboard (xdotool, under Xvfb).
    /// </summary>
    public class UserPickerTests : StoreTest
    {
        private static void XDoTool(string arguments)
        {
            Process.Start("xdotool", arguments).WaitForExit();
        }

        [Fact]
        public async Task TheExampleAddsItsUsersAndPrintsThePickedOne()
        {
            var start = new ProcessStartInfo("mono", "UserPicker.exe alice:Secret1 bob:Secret2")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            using (Process picker = Process.Start(start))
            {
                // Reading starts before the window is driven, so output is collected while the
                // process runs.
                var output = picker.StandardOutput.ReadToEndAsync();
                XDoTool("search --sync --onlyvisible --name ^Users$");
                System.Threading.Thread.Sleep(1000);
                // Escaped for C# and again for xdotool's quoting, the text arrives as bob in
                // double quotes.
                XDoTool("search --onlyvisible --name ^Users$ windowfocus --sync type \"\\\"bob\\\"\"");
                XDoTool("key Return");

                Assert.True(picker.WaitForExit(30000));
                // The last line ends with the name, an empty field between two tabs, and True.
                Assert.EndsWith("bob\t\tTrue", (await output).TrimEnd());
            }

            using (var users = new UserWrapper())
            {
                Assert.Equal(new[] { "alice", "bob" }, users.ListUser("Users").Keys.OrderBy(t => t));
            }
        }
    }
}
