/*
 * The print creation attributes of a print file on SQL Server, kept in the Attributes column of
 * the print file's table. The layout is the one NetPrintCreateAttr sends to a DataGate server,
 * written through a SqlDataLinkAdapter; net print files carry the long printer name.
 */
using System.IO;
using System.Text;
using System.Threading;

using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlPrintCreateAttr : PrintCreateAttr
    {
        public SqlPrintCreateAttr()
        {
        }

        public SqlPrintCreateAttr(BinaryReader reader, bool olePrint)
        {
            using (var dl = new SqlDataLinkAdapter(reader.BaseStream, Encoding.Default, CancellationToken.None, true))
                new NetPrintCreateAttr(this, !olePrint).Read(dl);
        }

        public void WriteTo(BinaryWriter writer, bool olePrint)
        {
            writer.Flush();
            using (var dl = new SqlDataLinkAdapter(writer.BaseStream, Encoding.Default, CancellationToken.None, true))
                new NetPrintCreateAttr(this, !olePrint).Write(dl);
        }
    }
}
