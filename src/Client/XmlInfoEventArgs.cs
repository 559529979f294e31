using System;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// XmlInfoEventArgs is the old-style signature for displaying an XmlInfo message,
    /// which uses a dead XmlInfoEventType subset, used to serialize/deserialize 
    /// informational/debugging messages and (non)recoverable or breaking error conditions.
    /// </summary>
    [Obsolete("This class has been replaced by XmlCancelEventArgs")]
    public class XmlInfoEventArgs : System.EventArgs
    {
        /// <summary>Constructor</summary>
        /// <param name="type">Type - which controls serialization return requirements</param>
        /// <param name="msg">The serialized message string</param>
        /// <param name="exc">The exception object, if there was one</param>

        internal XmlInfoEventArgs(XmlInfoEventType type, string msg, Exception exc)
        {
            // Cancel starts false, so a handler that never sets it lets the operation go on.
            Type = type;
            Message = msg;
            Exception = exc;
            Cancel = false;
        }

        /// <summary>What type of message (possibly muted)</summary>
        public XmlInfoEventType Type { get; set; }

        /// <summary>The serialized message string</summary>
        public string Message { get; set; }

        /// <summary>The exception object, if there was one</summary>
        public Exception Exception { get; set; }

        /// <summary>Abort transfer (on error)?</summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Converter class - converts XmlCancelEventArgs (fast) into XmlInfoEventArgs (not so fast)
        /// </summary>
        private class Converter
        {
            private readonly XmlInfoEventHandler m_hndlr;
            public Converter(XmlInfoEventHandler userHandler)
            {
                m_hndlr = userHandler;
            }
            /// <summary>
            /// Adapts a callback that uses the old event-args type. A null args value reaches the
            /// user handler as null.
            /// </summary>
            public void HandleIt(object sender, XmlCancelEventArgs args)
            {
                // If no user handler was given, this does nothing, so there is no null invoke.
                if (m_hndlr == null) return;

                XmlInfoEventArgs newArgs = null;

                if (args != null)
                    newArgs = new XmlInfoEventArgs(args.Type, args.Message, args.Exception) { Cancel = args.Cancel };

                // Cancel is copied into the new args object, and whatever the handler sets there
                // is passed back to the caller's XmlCancelEventArgs.
                m_hndlr.Invoke(sender, newArgs);

                if (args != null)
                    args.Cancel = newArgs.Cancel;
            }
        }

        /// <summary>
        /// Always returns a non-null delegate, even when userHandler is null.
        /// </summary>
        internal static XmlCancelEventHandler Convert(XmlInfoEventHandler userHandler)
        {
            return new XmlCancelEventHandler(new Converter(userHandler).HandleIt);
        }

    }
}
