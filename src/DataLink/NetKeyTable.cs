/*
 * Sends or receives a key through the marshaller, using a stored format index and the key table's
 * row and key part count. SetBufferAndFormat must run first, because Read, Write and
 * PartialKeyLength all use its values.
 */
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink
{
	class NetKeyTable : Serializeable
	{
		int m_iFormat;
		AdgKeyTable m_keyTable;

		public NetKeyTable(CYRIVO.DataGate.Common.IMarshaller marshaller)
		{
			Marshaller = marshaller;
			m_iFormat = -1;
		}

		public CYRIVO.DataGate.Common.IMarshaller Marshaller { get; }

		public int PartialKeyLength { get {return Marshaller.PartialKeyLength(m_iFormat, m_keyTable.KeyPartCount); } }

		public Serializeable SetBufferAndFormat(AdgKeyTable keyTable, int iFormat)
		{
			// A format of -1 is treated as format 0.
			if(iFormat == -1) iFormat = 0;
			m_keyTable = keyTable;
			m_iFormat = iFormat;
			return this;
		}

		public void Write(DataLink dl)
		{
			Marshaller.PutKey(m_iFormat, m_keyTable.Row, m_keyTable.KeyPartCount);
		}

		public void Read(DataLink dl)
		{
			Marshaller.GetKey(m_iFormat, m_keyTable.Row, m_keyTable.KeyPartCount);
		}
	}
}
