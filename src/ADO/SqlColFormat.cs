/*
 * Sums the byte sizes of a row layout. Each total adds the matching size of every column to the
 * size of the single ROWSTAT column.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlColFormat
    {
        /// <summary>
        /// The array passed in is kept as is, so Columns returns that same array, and later changes
        /// the caller makes to it show up in the sums.
        /// </summary>
        private readonly SqlColAttr[] m_cols;

        public SqlColFormat(SqlColAttr[] cols)
        {
            m_cols = cols;
        }

        public SqlColFormat(IEnumerable<SqlColAttr> cols)
            : this(cols.ToArray())
        {}

        public SqlColAttr[] Columns
        {
            get { return m_cols; }
        }

        public int ColMetadataLength
        {
            get {
                // For one nullable int column named ID this is 13 + 23 = 36.
                return Columns.Sum(c => c.ColMetadataColEntryLength) + SqlRowstatColAttr.Default.ColMetadataColEntryLength;
            }
        }

        public int ColInfoLength
        {
            get {
                return Columns.Sum(c => c.ColFieldInfoLength) + SqlRowstatColAttr.Default.ColFieldInfoLength;
            }
        }

        public int RowDataLength
        {
            get {
                return Columns.Sum(c => c.RowTokenFieldLength) + SqlRowstatColAttr.Default.RowTokenFieldLength;
            }
        }
    }
}
