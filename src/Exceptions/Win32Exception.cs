using System;

namespace Melnozo.Win.Core.Exceptions
{
    /// <summary>
    /// A failure of a Windows service (directory, logon, terminal server) that the library reports
    /// with its own message; the cause is the inner exception.
    /// </summary>
    public class Win32Exception : Exception
    {
        public Win32Exception(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
