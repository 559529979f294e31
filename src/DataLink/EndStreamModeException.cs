/*
 * Exception raised when a streaming transfer mode ends, carrying a message, an optional inner
 * exception and serialization support.
 */
using System;
using System.Runtime.Serialization;

namespace CYRIVO.DataGate.DataLink
{
    [Serializable]
    public class EndStreamModeException : Exception
    {
        public EndStreamModeException() { }

        /// <summary>
        /// Passes a null inner exception, so both public message constructors reach the same base
        /// call.
        /// </summary>
        public EndStreamModeException(string message) : this(message, null)
        {
        }

        public EndStreamModeException(string message, Exception innerException) : base(message, innerException)
        {
        }
#pragma warning disable SYSLIB0051
        protected EndStreamModeException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }
}
