using System;
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// One program or data area parameter: its type, its value in host format and its direction.
    /// The buffer exists only after NewBuffer, because Char, Zoned and struct byte lengths depend
    /// on the link.
    /// </summary>
    public sealed class ProgParm
    {
        internal ParmTypeRep m_meta;
        internal byte[] m_data;

        public ProgParm(ProgParmType type, DataDirection direction)
        {
            m_meta = type.m_ptr;
            Direction = direction;
        }

        public ProgParm(StructureType type, DataDirection direction)
        {
            m_meta = type.m_ptr;
            Direction = direction;
        }

        /// <summary>
        /// Reads the parameter from a data or struct element; the usage attribute sets Direction.
        /// </summary>
        public ProgParm(XmlReader reader)
        {
            m_meta = ParmTypeRep.New(reader, this);
        }

        /// <summary>
        /// Bit 0x01 sends the value to the host, bit 0x02 takes it back from the host.
        /// </summary>
        public DataDirection Direction { get; set; }

        /// <summary>
        /// Fixes the lengths for the link and allocates the buffer holding the zero value. Call it
        /// once per parameter: a struct adds its member lengths on every call.
        /// </summary>
        internal void NewBuffer(IDataLinkProps dl)
        {
            m_meta.DataLink = dl;
            m_data = new byte[m_meta.DataByteLength];
            m_meta.ZeroValue(m_data, 0, dl);
        }

        internal object ToObject(IDataLinkProps dl, Type returnType, SubParmName subParm)
        {
            return m_meta.ToObject(m_data, 0, dl, returnType, subParm);
        }

        internal void FromObject(IDataLinkProps dl, object value, SubParmName subParm)
        {
            m_meta.FromObject(m_data, 0, dl, value, subParm);
        }

        internal void SetZeroValue(IDataLinkProps dl)
        {
            m_meta.ZeroValue(m_data, 0, dl);
        }

        public void WriteXml(XmlWriter writer)
        {
            m_meta.WriteXml(writer, this);
        }

        public override string ToString()
        {
            return m_meta.name;
        }
    }
}
