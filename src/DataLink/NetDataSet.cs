/*
 * Moves one record between an AdgDataSet and the wire through the marshaller. Write sends the
 * active row under the stored format, and Read takes the format from the DataLink and adds the
 * read row as the active one.
 */
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink
{
	class NetDataSet : Serializeable
	{
		AdgDataSet m_ds;
		int m_iFormat;

		public NetDataSet(CYRIVO.DataGate.Common.IMarshaller marshaller)
		{
			Marshaller = marshaller;
			// Stays -1 until SetBufferAndFormat or Read sets it; SetBuffer alone keeps whatever
			// format was last set.
			m_iFormat = -1;
		}
		public CYRIVO.DataGate.Common.IMarshaller Marshaller { get; }

		public Serializeable SetBuffer(AdgDataSet ds)
		{
			m_ds = ds;
			return this;
		}

		public Serializeable SetBufferAndFormat(AdgDataSet ds)
		{
			m_iFormat = ds.CurrentFormatIndex;
			return SetBuffer(ds);
		}

		public void Write(DataLink dl)
		{
			Marshaller.PutRecord(m_iFormat, m_ds.ActiveRow);
		}

		public void Read(DataLink dl)
		{
			m_iFormat = dl.FormatIndex;
			var row = m_ds.PrepareRow(m_iFormat);
			Marshaller.GetRecord(m_iFormat, row);
			m_ds.AddPreparedRowAndSetActive(m_iFormat);
		}
	}
}
