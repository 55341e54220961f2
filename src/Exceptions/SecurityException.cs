using System;

namespace Melnozo.Win.Core.Exceptions
{
    /// <summary>
    /// A refused credential or password change, such as a password that does not match or does not
    /// meet the policy.
    /// </summary>
    public class SecurityException : Exception
    {
        public SecurityException(string message)
            : base(message)
        {
        }

        public SecurityException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
