using System;

namespace Melnozo.Win.Core.Exceptions
{
    /// <summary>
    /// An object that could not be written as XML; the cause is the inner exception.
    /// </summary>
    public class SerializationException : Exception
    {
        public SerializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
