/*
 * Adapts an XmlWriter to the receiving side of Serializeable. Read passes the link's FormatIndex
 * and the writer stored by SetBuffer to the marshaller's GetRecord.
 */
using System.Xml;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class NetXmlWriter : Serializeable
    {
        private readonly IMarshaller m_marshaller;

        private XmlWriter m_xw;

        public NetXmlWriter(IMarshaller m) { m_marshaller = m; }

        /// <summary>
        /// Call this before Read, or GetRecord receives null.
        /// </summary>
        public void SetBuffer(XmlWriter xw) { m_xw = xw; }

        public void Read(DataLink dl)
        {
            int idx = dl.FormatIndex;
            m_marshaller.GetRecord(idx, m_xw);
        }

        // The writer only receives; nothing is sent from it.
        public void Write(DataLink dl) { throw new System.NotSupportedException(); }
    }
}
