using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// Builds and caches the column formats for one member: the full format, one with read-only
    /// columns left out, and the set of read-only column indices.
    /// </summary>
    internal class SqlColFile
    {
        private readonly ISqlObjectName m_member;
        private readonly FormatAttr     m_formatAttr;

        private SqlColFormat m_fullFormat;
        private SqlColFormat m_updateFormat;
        private ISet<int> m_readonlyColumnIndices;

        public SqlColFile(CYRIVO.DataGate.Providers.IFileData fileData, ISqlObjectName member)
        {
            m_formatAttr = fileData.CurrentFileAttr.FormatAttrs[0];
            m_member = member;
            m_updateFormat = null;
            m_readonlyColumnIndices = null;
        }

        private static void GetOrCreateFormat(FieldAttr[] fields, ref SqlColFormat sqlColFormat, ref ISet<int> readonlyIndices)
        {
            // Both outputs must already exist to skip the rebuild, so a half-built cache is
            // rebuilt whole.
            if (sqlColFormat != null && readonlyIndices != null)
                return;

            var r = new HashSet<int>(fields.Length);
            var columnAttrs = new List<SqlColAttr>(fields.Length);
            // Starts at -1 because the index is incremented before use, so the first field is 0.
            var i = -1;
            
            foreach (var field in fields)
            {
                ++i;
                var fieldType = field.fieldType;
                // If it's a read-only column, add its index
                if ((field.fieldUsage.Data & 6) == 2)
                    r.Add(i);
                var ep = fieldType.ExtendedProperties;
                // The cast gives null when the property is not a SqlColAttr, so the format can
                // hold null columns.
                columnAttrs.Add(ep["SqlDbType"] as SqlColAttr);
            }

            // Assigned only after the loop, so an exception while reading fields leaves the cached
            // values unchanged.
            readonlyIndices = r;
            sqlColFormat = new SqlColFormat(columnAttrs.ToArray());
        }

        public SqlColFormat Format
        {
            get
            {
                GetOrCreateFormat(m_formatAttr.Record.Fields, ref m_fullFormat, ref m_readonlyColumnIndices);
                return m_fullFormat;
            }
        }

        public void GetInsertOrUpdateFormat(out SqlColFormat updateFormat, out ISet<int> readonlyIndices)
        {
            if (m_updateFormat == null || m_readonlyColumnIndices == null)
            {
                GetOrCreateFormat(m_formatAttr.Record.Fields, ref m_fullFormat, ref m_readonlyColumnIndices);
                var indices = m_readonlyColumnIndices;
                // Indices are positions in the full format, so the update format keeps column
                // order and drops the read-only positions.
                m_updateFormat = new SqlColFormat(m_fullFormat.Columns.Where((a, i) => !indices.Contains(i)).ToArray());
            }

            updateFormat = m_updateFormat;
            readonlyIndices = m_readonlyColumnIndices;
        }

        public int GetOptimalFetchBufferCount(int packetSize, bool isEncrypted)
        {
            if (isEncrypted)
            {
                // Encryption overhead comes off the packet before any header is counted.
                packetSize -= 5;
                packetSize -= 16;
            }

            // Ref: https://www.simple-talk.com/sql/ssis/ssis-basic-series-data-buffers-and-back-pressure/
            // Status Header
            packetSize -= 1; // 1 byte - Packet Type
            packetSize -= 1; // 1 byte - Status
            packetSize -= 2; // 2 bytes - Length
            packetSize -= 2; // 2 bytes - SPID
            packetSize -= 1; // 1 byte - PacketID
            packetSize -= 1; // 1 byte - Window

            // ALL_HEADERS

            // Transaction descriptor header
            packetSize -= 18;   // 18 bytes
            // Total Length
            packetSize -= 21;   // 21 bytes


            // Server endpoint machine's Metadata
            packetSize -= Format.ColMetadataLength;

            // Done Token
            packetSize -= 3;            // 3 bytes - stream: tokentype, status, current command
            // https://technet.microsoft.com/en-us/library/cc646274.aspx
            // #10ff912a: The metadata for a paramter in Execute procedure

            // COLINFO
            packetSize -= 2;                                // 2 bytes - stream: Length
            // Names are sent as UTF-16, two bytes per character; for example, a database name of 8
            // characters uses 16 bytes.
            packetSize -= m_member.DatabaseName.Length * 2;// Database name Unicode
            packetSize -= 2;                                // 2 bytes - stream: Length
            if (!string.IsNullOrEmpty(m_member.OwnerName))
            {
                // An empty owner adds nothing beyond its length prefix above.
                packetSize -= m_member.OwnerName.Length * 2;// Owner name Unicode
            }
            packetSize -= 2;                                // 2 bytes - stream: Length
            packetSize -= m_member.ObjectName.Length * 2;   // Member name Unicode
            // Optimize: cause it's more of the same...
            packetSize -= Format.ColInfoLength;

            // FETCH is a stored procedure execute
            packetSize -= 7 +       // B_VARCHAR containing a return status value
                         6;         // RPCReqBatch B_VARCHAR 
            packetSize -= 13;       // DBID
            packetSize -= 5;        // NOCOUNT & RPC_Status
            packetSize -= 13;       // SQL:BatchStarting: TotalHeaderLength

            // max(Columns, 1) in case of a single byte for a blob or something else that cannot fit in.
            return Math.Max(packetSize / Format.RowDataLength, 1);
        }
    }
}
