/*
 * Exception for failures on the channel's I/O stream that carries a message and an optional inner
 * exception. Wrapping an existing error reuses that error's message, and the protected constructor
 * rebuilds the exception from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace CYRIVO.DataGate.DataLink
{
    [Serializable]
    public class ChannelIOStreamException : Exception
    {
        public ChannelIOStreamException() { }

        public ChannelIOStreamException(string message) : this(message, null)
        {
        }

        public ChannelIOStreamException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Validate runs inside the constructor chain because the base call reads inner.Message, so
        /// a null inner throws ArgumentNullException instead of NullReferenceException.
        /// </summary>
        public ChannelIOStreamException(Exception inner) : this(Validate(inner).Message, inner)
        {
        }

        private static Exception Validate(Exception inner)
        {
            return inner ?? throw new ArgumentNullException("inner");
        }

#pragma warning disable SYSLIB0051

        protected ChannelIOStreamException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

#pragma warning restore SYSLIB0051
    }
}
