// Stand-in for the terminal server (the Windows WTS API) that RdsWrapper reaches through
// Melnozo.Win.Core.Cassia: these are the types it calls; TerminalServicesManager.cs keeps the
// sessions in a plain file.
using System;
using System.Collections.Generic;
using System.Net;

namespace Melnozo.Win.Core.Cassia
{
    /// <summary>
    /// In the order of the WTS connect states; RdsWrapper casts it by value to its own enum.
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

    public interface ITerminalServer : IDisposable
    {
        bool IsOpen { get; }

        void Open();

        void Close();

        IList<ITerminalServicesSession> GetSessions();
    }

    public interface ITerminalServicesSession
    {
        int SessionId { get; }

        string UserName { get; }

        string ClientName { get; }

        IPAddress ClientIPAddress { get; }

        string WindowStationName { get; }

        ConnectionState ConnectionState { get; }

        DateTime? LoginTime { get; }

        DateTime? ConnectTime { get; }

        DateTime? DisconnectTime { get; }

        DateTime? LastInputTime { get; }

        TimeSpan IdleTime { get; }

        IList<ITerminalServicesProcess> GetProcesses();

        void Logoff();

        void Disconnect();
    }

    public interface ITerminalServicesProcess
    {
        string ProcessName { get; }
    }
}
