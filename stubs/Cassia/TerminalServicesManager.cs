// Stand-in for the terminal server (the Windows WTS API): the sessions of every server live in
// one plain file named by MELNOZO_SESSIONS_FILE (by default sessions.txt in the current
// directory), read on every call. Each line is one session, its fields split by '|':
// server|id|user|client name|client IP|window station|state|login|connect|disconnect|last input|processes
// Times are yyyy-MM-ddTHH:mm:ss in local time or empty when unknown; processes are split by ','.
// Lines that start with '#' are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Melnozo.Win.Core.Cassia
{
    public class TerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new TerminalServer(Environment.MachineName, true);
        }

        public ITerminalServer GetRemoteServer(string serverName)
        {
            return new TerminalServer(serverName, false);
        }
    }

    internal sealed class TerminalServer : ITerminalServer
    {
        private readonly string name;
        private readonly bool local;
        private bool opened;

        public TerminalServer(string name, bool local)
        {
            this.name = name;
            this.local = local;
        }

        /// <summary>
        /// The local server is always open; a remote one only between Open and Close.
        /// </summary>
        public bool IsOpen
        {
            get { return this.local || this.opened; }
        }

        public void Open()
        {
            this.opened = true;
        }

        public void Close()
        {
            this.opened = false;
        }

        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// A server with no entry has no sessions; a remote server that is not open fails.
        /// </summary>
        public IList<ITerminalServicesSession> GetSessions()
        {
            if (!this.IsOpen)
            {
                throw new InvalidOperationException("The connection to the remote server is not open.");
            }

            return SessionsFile.Read()
                .Where(t => string.Equals(t[0], this.name, StringComparison.OrdinalIgnoreCase))
                .Select(t => (ITerminalServicesSession)new TerminalServicesSession(t))
                .ToList();
        }
    }

    internal sealed class TerminalServicesSession : ITerminalServicesSession
    {
        private readonly string server;
        private readonly IList<ITerminalServicesProcess> processes;

        public TerminalServicesSession(string[] fields)
        {
            this.server = fields[0];
            this.SessionId = int.Parse(fields[1], CultureInfo.InvariantCulture);
            this.UserName = fields[2];
            this.ClientName = fields[3];
            this.ClientIPAddress = fields[4].Length == 0 ? null : IPAddress.Parse(fields[4]);
            this.WindowStationName = fields[5];
            this.ConnectionState = (ConnectionState)Enum.Parse(typeof(ConnectionState), fields[6], true);
            this.LoginTime = SessionsFile.ParseTime(fields[7]);
            this.ConnectTime = SessionsFile.ParseTime(fields[8]);
            this.DisconnectTime = SessionsFile.ParseTime(fields[9]);
            this.LastInputTime = SessionsFile.ParseTime(fields[10]);
            this.processes = fields[11].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => (ITerminalServicesProcess)new TerminalServicesProcess(t.Trim()))
                .ToList();
        }

        public int SessionId { get; private set; }

        public string UserName { get; private set; }

        public string ClientName { get; private set; }

        public IPAddress ClientIPAddress { get; private set; }

        public string WindowStationName { get; private set; }

        public ConnectionState ConnectionState { get; private set; }

        public DateTime? LoginTime { get; private set; }

        public DateTime? ConnectTime { get; private set; }

        public DateTime? DisconnectTime { get; private set; }

        public DateTime? LastInputTime { get; private set; }

        /// <summary>
        /// The time since the last input; zero when that is unknown.
        /// </summary>
        public TimeSpan IdleTime
        {
            get { return this.LastInputTime.HasValue ? DateTime.Now - this.LastInputTime.Value : TimeSpan.Zero; }
        }

        public IList<ITerminalServicesProcess> GetProcesses()
        {
            return this.processes;
        }

        /// <summary>
        /// Ends the session: it leaves the file.
        /// </summary>
        public void Logoff()
        {
            SessionsFile.Change(this.server, this.SessionId, null);
        }

        /// <summary>
        /// The session stays, Disconnected since now.
        /// </summary>
        public void Disconnect()
        {
            SessionsFile.Change(this.server, this.SessionId, fields =>
            {
                fields[6] = ConnectionState.Disconnected.ToString();
                fields[9] = DateTime.Now.ToString(SessionsFile.TimeFormat, CultureInfo.InvariantCulture);
            });
        }
    }

    internal sealed class TerminalServicesProcess : ITerminalServicesProcess
    {
        public TerminalServicesProcess(string processName)
        {
            this.ProcessName = processName;
        }

        public string ProcessName { get; private set; }
    }

    internal static class SessionsFile
    {
        public const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("MELNOZO_SESSIONS_FILE") ?? Path.Combine(Environment.CurrentDirectory, "sessions.txt"); }
        }

        public static DateTime? ParseTime(string text)
        {
            return text.Length == 0 ? (DateTime?)null : DateTime.ParseExact(text, TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The sessions' fields; a file that cannot be read, or is missing, is the server's failure.
        /// </summary>
        public static IEnumerable<string[]> Read()
        {
            return File.ReadAllLines(FilePath).Where(IsSession).Select(t => t.Split('|')).ToList();
        }

        /// <summary>
        /// Changes one session's fields in the file, or removes the session when change is null.
        /// </summary>
        public static void Change(string server, int sessionId, Action<string[]> change)
        {
            var lines = new List<string>();
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] fields = line.Split('|');
                if (!IsSession(line) || !string.Equals(fields[0], server, StringComparison.OrdinalIgnoreCase) || fields[1] != sessionId.ToString(CultureInfo.InvariantCulture))
                {
                    lines.Add(line);
                }
                else if (change != null)
                {
                    change(fields);
                    lines.Add(string.Join("|", fields));
                }
            }

            File.WriteAllLines(FilePath, lines);
        }

        private static bool IsSession(string line)
        {
            return line.Trim().Length > 0 && !line.StartsWith("#");
        }
    }
}
