using System;
using System.Collections.Generic;
using System.Globalization;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// Sent to an XmlCancelEventHandler for each message of an XML export or import. Message is
    /// the XmlInfo string named after MessageID, formatted with ExtendedInfo. Setting Cancel stops
    /// the operation.
    /// </summary>
    public class XmlCancelEventArgs : EventArgs
    {
        private readonly object[] m_messageInfo;
        private string m_message;

        internal XmlCancelEventArgs(XmlInfoEventType type, Exception e, XmlInfoMsgType messageID, object[] messageInfo)
        {
            Type = type;
            Exception = e;
            MessageID = messageID;
            m_messageInfo = messageInfo ?? new object[0];
            Cancel = false;
        }

        /// <summary>What type of message (possibly muted)</summary>
        public XmlInfoEventType Type { get; }

        /// <summary>The exception object, if there was one</summary>
        public Exception Exception { get; }

        /// <summary>Which message this is</summary>
        public XmlInfoMsgType MessageID { get; }

        /// <summary>The values the message is formatted with, in order</summary>
        public IEnumerable<object> ExtendedInfo { get { return m_messageInfo; } }

        /// <summary>The formatted message text</summary>
        public string Message
        {
            get
            {
                if (m_message == null)
                {
                    string format = Properties.XmlInfo.ResourceManager.GetString(MessageID.ToString(), Properties.XmlInfo.Culture);
                    m_message = format == null ? MessageID.ToString() : string.Format(CultureInfo.CurrentCulture, format, m_messageInfo);
                }
                return m_message;
            }
        }

        /// <summary>Abort transfer (on error)?</summary>
        public bool Cancel { get; set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
