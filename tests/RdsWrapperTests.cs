/*
 * Tests of RdsWrapper driven by a pipe-separated sessions file. Each test writes the file through
 * WriteSessions from lines that Session builds, opens a wrapper on the local machine or on a named
 * server, and checks its queries, its log-off and disconnect calls, and ReleaseSessions against
 * what the file holds afterwards. Times are written relative to DateTime.Now, so the idle and
 * disconnect checks use ranges, not exact values. The last test shows that a missing file or an
 * unreadable line reaches the caller as a Win32Exception that carries the underlying exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melnozo.Win.Core.Classes;
using Xunit;

namespace Melnozo.Win.Core.Tests
{
    /// <summary>
    /// RdsWrapper against the terminal server stand-in's sessions file.
    /// </summary>
    public class RdsWrapperTests : StoreTest
    {
        /// <summary>
        /// The server column for local sessions; a wrapper built without a server name treats these
        /// lines as its own.
        /// </summary>
        private static readonly string Local = Environment.MachineName;

        private static string SessionsFile
        {
            get { return Environment.GetEnvironmentVariable("MELNOZO_SESSIONS_FILE"); }
        }

        private static string MinutesAgo(int minutes)
        {
            // Invariant culture and a fixed pattern with no zone keep the text independent of the
            // machine's locale: at 10:00, MinutesAgo(5) gives a time of 09:55:00 on the same day.
            return DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One line of the file: server|id|user|client|IP|station|state|login|connect|disconnect|last input|processes.
        /// </summary>
        private static string Session(string server, int id, string user, string client, string station, string state, string disconnect, string lastInput, string processes)
        {
            return string.Join("|", server, id, user, client, "10.0.0." + id, station, state, MinutesAgo(120), MinutesAgo(90), disconnect, lastInput, processes);
        }

        private static void WriteSessions(params string[] sessions)
        {
            // The header starts with '#' and stays as the file's first line; the log-off test
            // checks it survives, and the release test subtracts one for it.
            File.WriteAllLines(SessionsFile, new[] { "# server|id|user|client|IP|station|state|login|connect|disconnect|last input|processes" }.Concat(sessions));
        }

        [Fact]
        public void TheLocalServersSessionsAnswerTheChecks()
        {
            // Alice and bob share the local server, carol is disconnected with no processes, and
            // dave sits on FARM01, which a local wrapper must not see.
            WriteSessions(
                Session(Local, 2, "alice", "PC01", "RDP-Tcp#3", "Active", string.Empty, MinutesAgo(1), "explorer.exe,notepad.exe"),
                Session(Local, 1, "bob", Local, "Console", "Active", string.Empty, MinutesAgo(1), "explorer.exe"),
                Session(Local, 3, "carol", "PC03", "RDP-Tcp#4", "Disconnected", MinutesAgo(5), MinutesAgo(6), string.Empty),
                Session("FARM01", 4, "dave", "PC04", "RDP-Tcp#1", "Active", string.Empty, MinutesAgo(1), "calc.exe"));

            using (var rds = new RdsWrapper())
            {
                // User and process names both match without case.
                Assert.True(rds.IsProcessRunning("ALICE", "Notepad.exe"));
                Assert.False(rds.IsProcessRunning("alice", "calc.exe"));
                Assert.False(rds.IsProcessRunning("carol", "explorer.exe"));
                Assert.False(rds.IsProcessRunning("dave", "calc.exe"));

                Assert.True(rds.IsSessionExist("Carol"));
                Assert.False(rds.IsSessionExist("dave"));

                // Active and reached from another machine than the one named.
                Assert.True(rds.IsSessionActive("alice", "SERVER"));
                // False because the named machine is alice's own client, PC01, compared without
                // case.
                Assert.False(rds.IsSessionActive("alice", "pc01"));
                Assert.False(rds.IsSessionActive("carol", "SERVER"));

                Assert.True(rds.IsRemoteSession("alice"));
                // Bob is on the console with the server itself as client, so he is not remote;
                // erin has no session at all.
                Assert.False(rds.IsRemoteSession("bob"));
                Assert.False(rds.IsRemoteSession("erin"));
            }
        }

        [Fact]
        public void SessionsAreFetchedAndListedFromARemoteServer()
        {
            // Session 0 has an empty user and session 6 a blank one, and ListSessions leaves both
            // out; erin's line is written by hand so her address and every time field stay empty.
            WriteSessions(
                Session("FARM01", 4, "dave", "PC04", "RDP-Tcp#1", "Disconnected", "2026-01-02T03:04:05", MinutesAgo(30), string.Empty),
                Session("farm01", 0, string.Empty, string.Empty, "Services", "Disconnected", string.Empty, string.Empty, string.Empty),
                Session("FARM01", 6, " ", string.Empty, "RDP-Tcp", "Listening", string.Empty, string.Empty, string.Empty),
                "FARM01|5|erin|PC05||RDP-Tcp#2|Active|||||",
                Session(Local, 2, "alice", "PC01", "RDP-Tcp#3", "Active", string.Empty, MinutesAgo(1), string.Empty));

            using (var rds = new RdsWrapper("FARM01"))
            {
                RdsWrapper.SessionObject dave = rds.GetSession("DAVE");
                Assert.Equal(new object[] { 4, "dave", "10.0.0.4", "PC04", RdsWrapper.ConnectionState.Disconnected, new DateTime(2026, 1, 2, 3, 4, 5) },
                    new object[] { dave.SessionID, dave.UserName, dave.ClientIP, dave.ClientName, dave.State, dave.DisconnectTime });
                // Dave is disconnected and his last input was 30 minutes back, so his idle time
                // falls just around 30 minutes.
                Assert.InRange(dave.IdleTime.TotalMinutes, 29.9, 31);

                // Unknown times read as DateTime.MinValue and an unknown address as empty.
                RdsWrapper.SessionObject erin = rds.GetSession("erin");
                Assert.Equal(new object[] { string.Empty, DateTime.MinValue, DateTime.MinValue, TimeSpan.Zero, RdsWrapper.ConnectionState.Active },
                    new object[] { erin.ClientIP, erin.LoginTime, erin.DisconnectTime, erin.IdleTime, erin.State });

                Assert.Equal(new[] { "dave", "erin" }, rds.ListSessions().Select(t => t.UserName));
                // Alice's session belongs to the local server, not FARM01.
                Assert.Null(rds.GetSession("alice"));
            }

            using (var rds = new RdsWrapper("EMPTY01"))
            {
                // A server with no lines in the file gives null, not an empty list, and name
                // lookups then find nothing.
                Assert.Null(rds.ListSessions());
                Assert.Null(rds.GetSession("dave"));
                Assert.False(rds.IsSessionExist("dave"));
            }
        }

        [Fact]
        public void SessionsAreLoggedOffAndDisconnectedByNameAndById()
        {
            WriteSessions(
                Session(Local, 1, "alice", "PC01", "RDP-Tcp#1", "Active", string.Empty, MinutesAgo(1), string.Empty),
                Session(Local, 2, "bob", "PC02", "RDP-Tcp#2", "Active", string.Empty, MinutesAgo(1), string.Empty),
                Session(Local, 3, "carol", "PC03", "RDP-Tcp#3", "Active", string.Empty, MinutesAgo(1), string.Empty),
                Session(Local, 4, string.Empty, string.Empty, "Services", "Disconnected", string.Empty, string.Empty, string.Empty),
                Session("FARM01", 1, "alice", "PC09", "RDP-Tcp#9", "Active", string.Empty, MinutesAgo(1), string.Empty));

            // The lower-cased local name still reaches the local sessions, so server names match
            // without case.
            using (var rds = new RdsWrapper(Local.ToLowerInvariant()))
            {
                rds.LogoffSession("ALICE");
                rds.LogoffSession(4);
                rds.DisconnectSession("bob");
                rds.DisconnectSession(3);
                // An unknown name or id is passed over without an exception.
                rds.LogoffSession("nobody");
                rds.DisconnectSession(99);

                Assert.Equal(new[] { "bob", "carol" }, rds.ListSessions().Select(t => t.UserName));
                Assert.All(rds.ListSessions(), t => Assert.Equal(RdsWrapper.ConnectionState.Disconnected, t.State));
                Assert.All(rds.ListSessions(), t => Assert.InRange((DateTime.Now - t.DisconnectTime).TotalMinutes, 0, 1));
            }

            string[] lines = File.ReadAllLines(SessionsFile);
            // Logged-off sessions leave the file, leaving the header, bob, carol and FARM01's
            // alice; disconnected ones stay with the state Disconnected and a disconnect time of
            // now.
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("# server", lines[0]);
            Assert.Contains("|Disconnected|", lines[1]);
            // The alice on FARM01 is untouched, though the local alice was logged off by name.
            Assert.StartsWith("FARM01|1|alice|PC09|10.0.0.1|RDP-Tcp#9|Active|", lines[3]);
        }

        [Fact]
        public void ReleaseSessionsLogsOffTheSessionsPastTheirUsersTimeout()
        {
            WriteSessions(
                // Disconnected sessions count from the disconnect, others from the last input.
                Session(Local, 1, "alice", "PC01", "RDP-Tcp#1", "Disconnected", MinutesAgo(30), MinutesAgo(31), string.Empty),
                Session(Local, 2, "bob", "PC02", "RDP-Tcp#2", "Disconnected", MinutesAgo(5), MinutesAgo(60), string.Empty),
                Session(Local, 3, "carol", "PC03", "RDP-Tcp#3", "Active", MinutesAgo(60), MinutesAgo(25), string.Empty),
                Session(Local, 4, "dave", "PC04", "RDP-Tcp#4", "Idle", MinutesAgo(60), MinutesAgo(5), string.Empty),
                // Without a disconnect time, the idle time since the last input decides.
                Session(Local, 5, "erin", "PC05", "RDP-Tcp#5", "Disconnected", string.Empty, MinutesAgo(25), string.Empty),
                // Timeouts under 15 minutes are not enforced; users missing from the map are skipped.
                Session(Local, 6, "frank", "PC06", "RDP-Tcp#6", "Disconnected", MinutesAgo(60), MinutesAgo(60), string.Empty),
                Session(Local, 7, "gina", "PC07", "RDP-Tcp#7", "Disconnected", MinutesAgo(60), MinutesAgo(60), string.Empty),
                Session(Local, 8, string.Empty, string.Empty, "Services", "Disconnected", MinutesAgo(60), MinutesAgo(60), string.Empty));

            // Traced with these timeouts: alice (30 minutes since disconnect, over 20), carol (25
            // since input) and erin (no disconnect time, 25 since input) are logged off; bob (5
            // since disconnect) and dave (5 since input) stay; frank's 10 is under 15 and gina has
            // no entry. The key ALICE shows names match without case.
            var timeouts = new Dictionary<string, byte> { { "ALICE", 20 }, { "bob", 20 }, { "carol", 20 }, { "dave", 20 }, { "erin", 20 }, { "frank", 10 } };
            using (var rds = new RdsWrapper())
            {
                rds.ReleaseSessions(timeouts);

                Assert.Equal(new[] { "bob", "dave", "frank", "gina" }, rds.ListSessions().Select(t => t.UserName));
                // Eight sessions less the three logged off leave five, so the services session
                // with no user stays in the file even though it is not listed.
                Assert.Equal(5, File.ReadAllLines(SessionsFile).Length - 1);
            }
        }

        [Fact]
        public void AServerFailureReachesTheCallerAsTheWrappersWin32Exception()
        {
            using (var rds = new RdsWrapper())
            {
                var list = Assert.Throws<System.ComponentModel.Win32Exception>(() => rds.ListSessions());
                Assert.Equal("Error occured while listing the user sessions.", list.Message);
                Assert.IsType<FileNotFoundException>(list.InnerException);

                var logoff = Assert.Throws<System.ComponentModel.Win32Exception>(() => rds.LogoffSession(1));
                Assert.Equal("Error occured while logging off user session.", logoff.Message);
                // Even an empty timeout map fails, as the sessions still have to be read.
                Assert.Throws<System.ComponentModel.Win32Exception>(() => rds.ReleaseSessions(new Dictionary<string, byte>()));
            }

            // The id "two" is not a number, so reading the line fails with a FormatException.
            File.WriteAllText(SessionsFile, Local + "|two|alice|PC01|10.0.0.1|RDP-Tcp#1|Active|||||\n");
            using (var rds = new RdsWrapper())
            {
                var check = Assert.Throws<System.ComponentModel.Win32Exception>(() => rds.IsSessionExist("alice"));
                Assert.Equal("Error occured while checking whether user session exists or not.", check.Message);
                Assert.IsType<FormatException>(check.InnerException);
            }
        }
    }
}
