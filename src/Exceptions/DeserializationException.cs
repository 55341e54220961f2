using System;

namespace Melnozo.Win.Core.Exceptions
{
    /// <summary>
    /// XML that could not be read back into an object; the cause is the inner exception.
    /// </summary>
    public class DeserializationException : Exception
    {
        public DeserializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
