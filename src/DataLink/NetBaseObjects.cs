using CYRIVO.DataGate.Common;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	class NetBaseObjects : XmlBaseObjects, Serializeable
	{
		ArrayCountType m_rpcCountType;

		public NetBaseObjects(XmlDocument container)
			: base(container)
		{
			// Protocol definition indicates 16 bit counts "SI i" before each string..length
			// We can parameterize this (possibly to remove the gratuitous object allocation)
			m_rpcCountType = ArrayCountType.Short;
		}
		public NetBaseObjects(XmlDocument container, ArrayCountType count)
			: base(container)
		{
			m_rpcCountType = count;
		}

		public ArrayCountType RpcCountType
		{
			set { m_rpcCountType = value; }
		}

		public void Write(DataLink dl)
		{
			DgPathArray tmpType = new DgPathArray(ToCharArrays(), m_rpcCountType);
			tmpType.Write(dl);
		}
		public void Read(DataLink dl)
		{
			DgPathArray tmpType = new DgPathArray(m_rpcCountType);
			tmpType.Read(dl);
			FromCharArrays(tmpType.Value);
		}
	}
}
