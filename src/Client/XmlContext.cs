/*
 * Carries the options, parent path and message listener for one XML operation, and builds the root
 * path on demand. Each message call becomes an XmlCancelEventArgs handed to the listener. Error
 * and query calls return the listener's Cancel answer, while warning and info calls drop it.
 * NewTimer returns a disposable that reports elapsed time through InfoL2 when disposed.
 */
using System;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    // Holds a default message listener, msg options and the path of the object
    internal class XmlContext
    {
        public readonly XmlOptions Options;
        public readonly string ParentPath;
        public string Root;
        public string Member;
        private string m_rootPath;

        private readonly XmlCancelEventHandler m_listener;

        public string RootPath
        {
            get
            {
                // The path is built once and cached, so Root must be set before the first read;
                // later changes to Root are not reflected.
                if (m_rootPath == null)
                {
                    var root = ParentPath;
                    // A separator is added only when missing: ParentPath "/lib" with Root "F1"
                    // gives "/lib/F1", "/" gives "/F1", and a trailing backslash is kept as is.
                    if (!(root.EndsWith(@"/", StringComparison.Ordinal) || root.EndsWith(@"\", StringComparison.Ordinal)))
                        root += @"/";
                    m_rootPath = root + Root;
                }

                return m_rootPath;
            }
        }

        public XmlContext(XmlOptions opts, string parent, XmlCancelEventHandler cb)
        {
            Options = opts;
            ParentPath = parent;
            Root = null;
            Member = null;

            m_rootPath = null;

            // An empty parent becomes "/"; a null parent fails on this line, so callers must pass
            // a string.
            if (ParentPath.Length < 1)
                ParentPath = "/";

            // Without a listener, the default one cancels on errors and lets other messages pass.
            if (cb == null)
                cb = defListener;

            m_listener = cb;
        }

        // constructors for clone and special cases
        protected XmlContext()
            : this(XmlOptions.Default, string.Empty, null) { }

        protected XmlContext(XmlOptions newOpts, XmlContext parentAndCB)
            : this(newOpts, parentAndCB.ParentPath, parentAndCB.m_listener)
        {
            // Root and the cached path are copied, but Member is not, and Options come from
            // newOpts.
            Root = parentAndCB.Root;
            m_rootPath = parentAndCB.m_rootPath;
        }
        protected XmlContext(XmlContext copyee)
            : this(copyee.Options, copyee) {}

        public bool IsSet(XmlOptions option)
        {
            // True when any bit of option is set in Options, so a combined mask passes if just one
            // of its flags is on.
            return ((option & Options) != 0);
        }

        private static void defListener(object sender, XmlCancelEventArgs args)
        {
            // Error types set Cancel to true; every other type sets it to false, overwriting any
            // earlier value.
            if (args != null)
                args.Cancel = (args.Type & XmlInfoEventType.ErrorAll) != 0;
        }

        private XmlCancelEventArgs Message(IAdgObject sender, XmlInfoEventType type, XmlInfoMsgType messageID, object[] messageInfo)
        {
            return Message(sender, type, null, messageID, messageInfo);
        }
        private XmlCancelEventArgs Message(IAdgObject sender, XmlInfoEventType type, Exception e, XmlInfoMsgType messageID, object[] messageInfo)
        {
            var arg = new XmlCancelEventArgs(type, e, messageID, messageInfo);

            // The listener runs synchronously, and the caller reads its Cancel setting from the
            // returned args.
            m_listener(sender, arg);

            return arg;
        }

        /*
         * Public API containing message centric functions to return (and check) specific XmlInfoMsgType messages
         */
        // OP failed & Op cancelled
        public bool ErrorL2(IAdgObject sender, Exception e, XmlInfoMsgType messageID, params object[] messageInfo) { return Message(sender, XmlInfoEventType.ErrorL2, e, messageID, messageInfo).Cancel; }
        public XmlCancelEventArgs GetErrorL1Response(IAdgObject sender, Exception e, XmlInfoMsgType messageID, params object[] messageInfo) { return Message(sender, XmlInfoEventType.ErrorL1, e, messageID, messageInfo); }
        /// <summary>
        /// GetErrorL1Response gives callers the whole args when they need more than Cancel.
        /// </summary>
        public bool ErrorL1(IAdgObject sender, Exception e, XmlInfoMsgType messageID, params object[] messageInfo) { return GetErrorL1Response(sender, e, messageID, messageInfo).Cancel; }
        // Recoverable error - warning
        public void Warning(IAdgObject sender, Exception e, XmlInfoMsgType messageID, params object[] messageInfo) {  Message(sender, XmlInfoEventType.Warning, e, messageID, messageInfo); }
        // Info
        public void InfoL1(IAdgObject sender, XmlInfoMsgType messageID, params object[] messageInfo) { Message(sender, XmlInfoEventType.InfoL1, messageID, messageInfo); }
        public bool QueryCancelL2(IAdgObject sender, XmlInfoMsgType message, params object[] messageInfo) { return Message(sender, XmlInfoEventType.InfoL2, message, messageInfo).Cancel; }
        /// <summary>
        /// Sends the same InfoL2 message as QueryCancelL2 but discards the cancel answer.
        /// </summary>
        public void InfoL2(IAdgObject sender, XmlInfoMsgType message, params object[] messageInfo) { QueryCancelL2(sender, message, messageInfo); }
        // info - debug only
        public void InfoDbg(IAdgObject sender, XmlInfoMsgType messageID, params object[] messageInfo)
        {
            Message(sender, XmlInfoEventType.InfoDebug, messageID, messageInfo);
        }
        // Wrap timed operations.
        public IDisposable NewTimer(IAdgObject obj) { return new Timestamper(obj, this); }

        /// <summary>
        /// Measures from construction to disposal, so wrapping an operation in a using block
        /// reports its duration.
        /// </summary>
        private class Timestamper : IDisposable
        {
            private readonly IAdgObject m_sender;
            private readonly XmlContext m_ctx;

            private DateTime m_start;
            public Timestamper(IAdgObject sender, XmlContext ctx, bool bAutoStart)
            {
                m_ctx = ctx;
                m_sender = sender;
                if (bAutoStart)
                    Start();
            }
            /// <summary>
            /// UTC keeps local clock changes from skewing the measured span.
            /// </summary>
            private static DateTime Now { get { return DateTime.UtcNow; } }
            public void Start() { m_start = Now; }
            public Timestamper(IAdgObject sender, XmlContext ctx)
                : this(sender, ctx, true)
            {
                m_ctx = ctx;
            }
            public void Dispose()
            {
                var t = new TimeSpan(Now.Ticks - m_start.Ticks);
                // Reports through InfoL2, so the listener's cancel answer is ignored; the sender
                // and the elapsed span are the message arguments.
                m_ctx.InfoL2(m_sender, XmlInfoMsgType.OpCompleteIn, m_sender, t);
            }
        }
    }
}
