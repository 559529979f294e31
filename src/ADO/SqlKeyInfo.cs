using System.Xml;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// A key field of a file on SQL Server, as read from its CYRIVO_AccessPath property or from
    /// its key index.
    /// </summary>
    internal class SqlKeyInfo : FormatKeyInfo
    {
        public SqlKeyInfo(XmlNode container, XmlElement element)
            : base(container, element)
        {
        }

        public void SetNameAndUsage(string name, KeyUsages usage)
        {
            Name = name;
            KeyUsage = usage;
        }
    }
}
