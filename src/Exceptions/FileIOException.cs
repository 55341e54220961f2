using System;

namespace Melnozo.Win.Core.Exceptions
{
    /// <summary>
    /// A file read or write that failed; the cause is the inner exception.
    /// </summary>
    public class FileIOException : Exception
    {
        public FileIOException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
