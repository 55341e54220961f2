using System;

namespace Melnozo.Win.Core.Exceptions
{
    /// <summary>
    /// Input that the library refuses, such as a user name that already exists.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
