/*
 * Adapts an XmlReader to the sending side of Serializeable. Write passes the link's FormatIndex
 * and the reader stored by SetBuffer to the marshaller's PutRecord.
 */
using System.Xml;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class NetXmlReader : Serializeable
    {
        private readonly IMarshaller m_marshaller;

        private XmlReader m_reader;

        public NetXmlReader(IMarshaller m) { m_marshaller = m; }

        /// <summary>
        /// Call this before Write, or PutRecord receives null.
        /// </summary>
        public void SetBuffer(XmlReader r) { m_reader = r; }

        public void Write(DataLink dl)
        {
            int idx = dl.FormatIndex;
            m_marshaller.PutRecord(idx, m_reader);
        }

        // The reader only sends; nothing is read back into it.
        public void Read(DataLink dl) { throw new System.NotSupportedException(); }
    }
}
