/*
 * Exception raised by the copy agent; the parameterless form uses an empty message, and the
 * protected constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace CYRIVO.DataGate.Client.CopyData {
  [Serializable()]
  public class AgentException : Exception {
    public AgentException()
        : this(string.Empty) {
    }
    public AgentException(string message)
        : this(message, null) {
    }
    public AgentException(string message, Exception innerException)
        : base(message, innerException) {
    }
    protected AgentException(SerializationInfo info, StreamingContext context)
        : base(info, context) {
    }
  }
}
