/*
 * Fills a DatabaseAttributes object from a reply: a secure flag byte and five strings, then, for
 * peers above V4_3, a label and the total and busy seat counts. Writing is not supported.
 */
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using System;
using System.Data;

namespace CYRIVO.DataGate.DataLink
{
	class NetDatabaseAttr : Serializeable
	{
		readonly DatabaseAttributes m_dbAttr;

		public NetDatabaseAttr(DatabaseAttributes dbAttr)
		{
			m_dbAttr = dbAttr;
		}

		public void Write(DataLink dl)
		{
			throw new NotSupportedException();
		}

		public void Read(DataLink dl)
		{
			m_dbAttr.Secure = dl.GetByte() != 0;
			// One wrapper, limited to NameSize-1, is reused for every string; each Read replaces
			// the previous value, so each string is copied out before the next read.
			DgStringWrap str = new DgStringWrap((char[])null, Constants.NameSize-1);
			str.Read(dl);
			m_dbAttr.Database = str.ToString();
			str.Read(dl);
			m_dbAttr.ProxyName = str.ToString();
			str.Read(dl);
			m_dbAttr.ProxyVersion = str.ToString();
			str.Read(dl);
			m_dbAttr.OperatingSystem = str.ToString();
			str.Read(dl);
			m_dbAttr.Hardware = str.ToString();
			if (dl.PeerVersion > ProtoLevel.V4_3)
			{
				str.Read(dl);
				m_dbAttr.OriginalLabel = str.ToString();
				IntWrap cnt = new IntWrap();
				cnt.Read(dl);
				m_dbAttr.TotalSeats = cnt.Value;
				cnt.Read(dl);
				m_dbAttr.BusySeats = cnt.Value;
			}
		}
	}
}
