/*
 * Wraps a Cassia terminal server handle so callers can query and control Remote Desktop sessions
 * on the local machine or on a named remote host. The constructor picks the server and, for a
 * remote host, opens it. Each public method then fetches a fresh session list and finds its target
 * session by user name (ignoring case) or by session id, then reads that session or acts on it.
 * When several sessions share a user name, the first match wins. Any exception inside a public
 * method is written to the console and rethrown as a Win32Exception carrying a fixed message, with
 * the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Melnozo.Win.Core.Cassia;

namespace Melnozo.Win.Core.Classes
{
    public sealed class RdsWrapper : IDisposable
    {
        #region Declarations

        /// <summary>
        /// Mirrors the library's connection states. GetSession and ListSessions convert by numeric
        /// cast, so the members here must stay in the same order and count as the library enum, or
        /// states will be given the wrong names.
        /// </summary>
        public enum ConnectionState
        {
            Active,
            Connected,
            ConnectQuery,
            Shadowing,
            Disconnected,
            Idle,
            Listening,
            Reset,
            Down,
            Initializing
        }

        /// <summary>
        /// Prefix of window station names that IsSessionRemote treats as remote. The comparison
        /// ignores case, so a name such as "RDP-Tcp#2" matches.
        /// </summary>
        private readonly string USER_SESSION_PROTOCOL_RDP_TCP = "RDP-TCP";

        /// <summary>
        /// Smallest timeout, in minutes, that ReleaseSessions acts on. A user whose configured
        /// timeout is below 15 is never logged off by it.
        /// </summary>
        private readonly byte USER_SESSION_TIMEOUT_THRESHOLD = 15;

        private readonly string USER_SESSION_ADMINISTRATOR = "Administrator";

        #endregion

        #region Declarations (Strings)

        /// <summary>
        /// Fixed messages for the Win32Exception each public method throws, one per operation. Both
        /// LogoffSession overloads share one message, and both DisconnectSession overloads share
        /// another.
        /// </summary>
        private readonly string RDS_SESSION_PROCESS_RUNNING_STATUS_EXCEPTION_MSG =
            "Error occured while checking whether specified process is running in user session or not.";

        private readonly string RDS_SESSION_EXIST_EXCEPTION_MSG =
            "Error occured while checking whether user session exists or not.";

        private readonly string RDS_SESSION_ACTIVE_CHECK_EXCEPTION_MSG =
            "Error occured while checking whether user session is active or not.";

        private readonly string RDS_SESSION_TYPE_CHECK_EXCEPTION_MSG =
            "Error occured while checking whether user session is remote or console.";

        private readonly string RDS_SESSION_LOGOFF_EXCEPTION_MSG =
            "Error occured while logging off user session.";

        private readonly string RDS_SESSION_DISCONNECT_EXCEPTION_MSG =
            "Error occured while disconnecting user session.";

        private readonly string RDS_SESSION_GET_EXCEPTION_MSG =
            "Error occured while fetching the user session.";

        private readonly string RDS_SESSION_LIST_EXCEPTION_MSG =
            "Error occured while listing the user sessions.";

        private readonly string RDS_SESSION_RELEASE_EXCEPTION_MSG =
            "Error occured while releasing Idle user sessions.";

        #endregion

        /// <summary>
        /// Set once by the constructor and used by every public method; Dispose closes it if it is
        /// open and then disposes it.
        /// </summary>
        private ITerminalServer rdsServer;

        #region Constructors

        /// <summary>
        /// Passes this machine's own name, which the other constructor maps to the local server, so
        /// no remote connection is opened.
        /// </summary>
        public RdsWrapper()
            : this(Environment.MachineName)
        {
        }

        /// <summary>
        /// A blank name or this machine's own name, in any case, selects the local server. Any
        /// other name is treated as a remote host, whose connection is opened here and closed by
        /// Dispose.
        /// </summary>
        public RdsWrapper(string serverName)
        {
            var terminalServicesManager = new TerminalServicesManager();

            // If no remote server name is available; perform local assignment.
            if (!(string.IsNullOrWhiteSpace(serverName))
                && !Environment.MachineName.Equals(serverName, StringComparison.InvariantCultureIgnoreCase))
            {
                this.rdsServer = terminalServicesManager.GetRemoteServer(serverName);
                // Open is called only in the remote case; the local server handle is used as
                // returned. Dispose closes whichever handle reports being open.
                this.rdsServer.Open();
            }
            else
            {
                this.rdsServer = terminalServicesManager.GetLocalServer();
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. When disposing, the server is closed
        /// first, and only if it reports being open, then disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.rdsServer != null)
                    {
                        if (this.rdsServer.IsOpen)
                        {
                            this.rdsServer.Close();
                        }

                        this.rdsServer.Dispose();
                    }
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Classifies a session by its window station name alone. A case-insensitive prefix match
        /// on the RDP-TCP name means remote; any other station name means not remote.
        /// </summary>
        private bool IsSessionRemote(ITerminalServicesSession session)
        {
            var isRemote = default(bool);

            if (session.WindowStationName.StartsWith(this.USER_SESSION_PROTOCOL_RDP_TCP,
                StringComparison.InvariantCultureIgnoreCase))
            {
                isRemote = true;
            }

            return isRemote;
        }

        #endregion

        #region Exported Methods

        /// <summary>
        /// Returns true only when the first session for userName lists a process whose name equals
        /// processName, ignoring case. No sessions, no matching user, or an empty process list each
        /// give false rather than an exception.
        /// </summary>
        public bool IsProcessRunning(string userName, string processName)
        {
            var state = default(bool);

            try
            {
                // Every call fetches the session list anew, so each answer reflects the server at
                // call time and nothing is cached between calls.
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return state;
                }

                var session =
                    sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

                if (session == null)
                {
                    return state;
                }

                var processList = session.GetProcesses();

                if (processList == null || processList.Count <= 0)
                {
                    return state;
                }

                if (processList.FirstOrDefault(t => t.ProcessName.Equals(processName, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    state = true;
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                // Any failure is logged to the console and rethrown as Win32Exception, with the
                // fixed message and the original exception as inner. Callers therefore only need
                // to catch that one type; the other public methods follow the same pattern.
                throw new Win32Exception(this.RDS_SESSION_PROCESS_RUNNING_STATUS_EXCEPTION_MSG, exception);
            }

            return state;
        }

        /// <summary>
        /// True when any session's user name equals userName, ignoring case, whatever that
        /// session's connection state is. Returns false when the server reports no sessions.
        /// </summary>
        public bool IsSessionExist(string userName)
        {
            var state = default(bool);

            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return state;
                }

                if (sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    state = true;
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_EXIST_EXCEPTION_MSG, exception);
            }

            return state;
        }

        /// <summary>
        /// True only when the user's first session is Active and its client name differs from
        /// machineName, ignoring case. For example, a session whose client name is "HOST1" gives
        /// false when checked with "HOST1" and true when checked with "HOST2".
        /// </summary>
        public bool IsSessionActive(string userName, string machineName)
        {
            var state = default(bool);

            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return state;
                }

                var session =
                    sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

                if (session == null)
                {
                    return state;
                }

                if ((session.ConnectionState == Cassia.ConnectionState.Active) && (!session.ClientName.Equals(machineName, StringComparison.InvariantCultureIgnoreCase)))
                {                 
                    state = true;
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_ACTIVE_CHECK_EXCEPTION_MSG, exception);
            }

            return state;
        }

        /// <summary>
        /// Finds the user's first session and leaves the remote test to IsSessionRemote. No
        /// sessions or no matching user gives false.
        /// </summary>
        public bool IsRemoteSession(string userName)
        {
            var state = default(bool);

            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return state;
                }

                var session =
                    sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

                if (session == null)
                {
                    return state;
                }

                state = this.IsSessionRemote(session);
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_TYPE_CHECK_EXCEPTION_MSG, exception);
            }

            return state;
        }

        /// <summary>
        /// Logs off the first session whose user name matches. With no sessions or no match it
        /// returns silently, so the caller cannot tell whether anything was logged off.
        /// </summary>
        public void LogoffSession(string userName)
        {
            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return;
                }

                var session =
                    sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

                if (session != null)
                {
                    session.Logoff();
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_LOGOFF_EXCEPTION_MSG, exception);
            }
        }

        /// <summary>
        /// Works like the user-name overload but matches on the numeric session id, which picks out
        /// one session even when a user has several.
        /// </summary>
        public void LogoffSession(int sessionID)
        {
            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return;
                }

                var session =
                    sessions.FirstOrDefault(t => t.SessionId.Equals(sessionID));

                if (session != null)
                {
                    session.Logoff();
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_LOGOFF_EXCEPTION_MSG, exception);
            }
        }

        /// <summary>
        /// Asks the first matching session to disconnect rather than end. Like the logoff methods,
        /// it returns silently when nothing matches.
        /// </summary>
        public void DisconnectSession(string userName)
        {
            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return;
                }

                var session =
                    sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

                if (session != null)
                {
                    session.Disconnect();
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_DISCONNECT_EXCEPTION_MSG, exception);
            }
        }

        /// <summary>
        /// Id-based counterpart of the previous overload, with the same silent return when no
        /// session has that id.
        /// </summary>
        public void DisconnectSession(int sessionID)
        {
            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return;
                }

                var session =
                    sessions.FirstOrDefault(t => t.SessionId.Equals(sessionID));

                if (session != null)
                {
                    session.Disconnect();
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_DISCONNECT_EXCEPTION_MSG, exception);
            }
        }

        /// <summary>
        /// Builds a snapshot of the first session for userName, or returns null when there are no
        /// sessions or no match. Times pass through Convert.ToDateTime, so a null time becomes
        /// DateTime.MinValue. The state is cast by value into the nested ConnectionState.
        /// </summary>
        public SessionObject GetSession(string userName)
        {
            SessionObject sessionObject = null;

            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return sessionObject;
                }

                var session =
                     sessions.FirstOrDefault(t => t.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

                if (session == null)
                {
                    return sessionObject;
                }

                sessionObject = new SessionObject(session.SessionId, session.UserName,
                                                  session.ClientIPAddress, session.ClientName,
                                                  Convert.ToDateTime(session.LoginTime),
                                                  Convert.ToDateTime(session.ConnectTime),
                                                  Convert.ToDateTime(session.DisconnectTime),
                                                  session.IdleTime, (ConnectionState)session.ConnectionState);

            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_GET_EXCEPTION_MSG, exception);
            }

            return sessionObject;
        }

        /// <summary>
        /// Returns null when the server reports no sessions, but an empty list when sessions exist
        /// and none has a user name. Sessions whose user name is blank are skipped; the others are
        /// copied in server order.
        /// </summary>
        public List<SessionObject> ListSessions()
        {
            List<SessionObject> sessionObjects = null;

            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return sessionObjects;
                }

                sessionObjects = new List<SessionObject>();

                foreach (var session in sessions)
                {
                    if (!string.IsNullOrWhiteSpace(session.UserName))
                    {
                        var sessionObject = new SessionObject(session.SessionId, session.UserName,
                                                              session.ClientIPAddress, session.ClientName,
                                                              Convert.ToDateTime(session.LoginTime),
                                                              Convert.ToDateTime(session.ConnectTime),
                                                              Convert.ToDateTime(session.DisconnectTime),
                                                              session.IdleTime, (ConnectionState)session.ConnectionState);
                        sessionObjects.Add(sessionObject);
                    }
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_LIST_EXCEPTION_MSG, exception);
            }

            return sessionObjects;
        }

        /// <summary>
        /// Logs off user sessions that have passed their configured timeout in minutes. Each user
        /// is looked up in userSessionTimeouts by a linear, case-insensitive key scan, so when keys
        /// differ only by case, the first in enumeration order wins. A user with no entry, or with
        /// a timeout below the threshold, is left alone.
        /// </summary>
        public void ReleaseSessions(IDictionary<string, byte> userSessionTimeouts)
        {
            try
            {
                var sessions = this.rdsServer.GetSessions();

                if (sessions == null || sessions.Count <= 0)
                {
                    return;
                }

                // This query is deferred: Count and the foreach below each run the filter again
                // over the same fetched list.
                var userSessions = sessions.Where(t => !string.IsNullOrWhiteSpace(t.UserName));

                if ((userSessions == null) || (userSessions.Count() <= 0))
                {
                    return;
                }

                foreach (var userSession in userSessions)
                {
                    var userSessionTimeout = userSessionTimeouts.FirstOrDefault(t => t.Key.Equals(userSession.UserName, StringComparison.InvariantCultureIgnoreCase));

                    // The default pair has a null key and value 0, so comparing against it tests
                    // whether an entry was found; the threshold check then drops short timeouts.
                    // For example, a timeout of 10 is skipped and a timeout of 30 goes on.
                    if ((!userSessionTimeout.Equals(default(KeyValuePair<string, byte>))) && (userSessionTimeout.Value >= this.USER_SESSION_TIMEOUT_THRESHOLD))
                    {
                        // Disconnected sessions are timed from their disconnect time; sessions in
                        // any other state are timed from their last input. When that time is null,
                        // the subtraction yields null and the session's idle time is used instead.
                        if (userSession.ConnectionState == Cassia.ConnectionState.Disconnected)
                        {
                            // Example: disconnected at 09:00, now 09:45, timeout 30. Since 45
                            // minutes exceed 30, the session is logged off; at 09:25 it would
                            // stay.
                            var calculatedInterval = (DateTime.Now - userSession.DisconnectTime);

                            if (calculatedInterval != null)
                            {
                                // The comparison is strictly greater than, so a session exactly at
                                // its timeout is kept until the next call.
                                if (calculatedInterval.Value.TotalMinutes > userSessionTimeout.Value)
                                {
                                    userSession.Logoff();
                                }                                
                            }

                            else
                            {
                                if (userSession.IdleTime.TotalMinutes > userSessionTimeout.Value)
                                {
                                    userSession.Logoff();
                                }                                
                            }
                        }
                        else
                        {
                            // Subtracting a nullable time gives a nullable TimeSpan, so a session
                            // with no last-input time falls through to the IdleTime branch below.
                            var calculatedInterval = (DateTime.Now - userSession.LastInputTime);

                            if (calculatedInterval != null)
                            {
                                if (calculatedInterval.Value.TotalMinutes > userSessionTimeout.Value)
                                {
                                    userSession.Logoff();
                                }                                
                            }

                            else
                            {
                                if (userSession.IdleTime.TotalMinutes > userSessionTimeout.Value)
                                {
                                    userSession.Logoff();
                                }                                
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Console.Write(exception.ToString());
                throw new Win32Exception(this.RDS_SESSION_RELEASE_EXCEPTION_MSG, exception);
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        ///    Encapsulates the user session information of a domain specific user. 
        /// </summary>
        public class SessionObject
        {
            /// <summary>
            /// Copies the values into properties that are read-only outside the class. A null
            /// client address becomes an empty string, while a null client name is kept as null.
            /// </summary>
            public SessionObject(int sessionID, string userName, System.Net.IPAddress clientIP, string clientName,
                                 DateTime loginTime, DateTime connectTime, DateTime disconnectTime, TimeSpan idleTime,
                                 ConnectionState connectState)
            {
                SessionID = sessionID;
                UserName = userName;
                ClientIP = (clientIP == null) ? string.Empty : clientIP.ToString();
                ClientName = clientName;
                LoginTime = loginTime;
                ConnectTime = connectTime;
                DisconnectTime = disconnectTime;
                IdleTime = idleTime;
                State = connectState;
            }

            public int SessionID { get; private set; }
            public string UserName { get; private set; }
            public string ClientIP { get; private set; }
            public string ClientName { get; private set; }
            public DateTime LoginTime { get; private set; }
            public DateTime ConnectTime { get; private set; }
            public DateTime DisconnectTime { get; private set; }
            public TimeSpan IdleTime { get; private set; }
            public ConnectionState State { get; private set; }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Guards the body of Dispose(bool) so the server is released at most once, however many
        /// times Dispose is called.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Runs the shared routine with disposing set to true, then calls SuppressFinalize so the
        /// runtime skips finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
