/*
 * Treats the first KeyPartCount columns of a table as its key and tests other rows against the
 * current Row on those columns only. The comparer over those columns is built on first use and
 * dropped whenever the count changes.
 */
using System;
using System.Data;
using System.Linq;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    public class AdgKeyTable : AdgTable, IEquatable<DataRow>
    {
        private int m_cParts = 0;
        private DataRowColumnComparer<DataRow> m_comparer = null;

        public AdgKeyTable(DataTable table, AdgDataSet parent) : base(table, parent)
        {
        }

        /// <summary>
        /// A key table that belongs to no data set, with its key row ready to fill.
        /// </summary>
        public AdgKeyTable(DataTable table) : base(table)
        {
            // Only this constructor gives Row a fresh detached row at once; the data-set
            // constructor leaves Row null.
            PrepareRow();
        }

        public int KeyPartCount
        {
            get { return m_cParts;  }
            set 
            {
                // Accepts 0 up to the column count: with 3 columns, 3 is allowed and 4 throws.
                if(0 > value || value > DataTable.Columns.Count)
                    throw new dgException(dgErrorNumber.dgEaINVARG, new ArgumentOutOfRangeException("value"));
                if (m_cParts != value)
                {
                    m_cParts = value;
                    m_comparer = null;
                }
            }
        }

        public DataRowColumnComparer<DataRow> Comparer
        {
            get { return m_comparer ?? (m_comparer = new DataRowColumnComparer<DataRow>(DataTable.Columns.Cast<DataColumn>().Take(m_cParts))); }
        }

        public bool Equals(DataRow other)
        {
            return Comparer.Equals(other, Row);
        }
    }
}
