/*
 * Wraps a DataTable with one current row. Callers move that row with SetActive, or replace it with
 * a new detached row from PrepareRow and then add it with AddRow or InsertRow. Delete clears the
 * current row when it is the one removed.
 */
using System;
using System.Data;
using System.Linq;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    public class AdgTable
    {
        public static void SetRowDefaultValues(DataRow row)
        {
            if(row == null) 
                throw new ArgumentNullException("row");

            // Set the fields
            foreach (DataColumn col in row.Table.Columns.Cast<DataColumn>())
                row[col] = FieldType.GetColumnDefaultValue(col);
        }

        protected AdgTable(DataTable table)
        {
            DataTable = table;
            Row = null;
        }
        public AdgTable(DataTable table, AdgDataSet parent) : this(table)
        {
            if(parent == null)
                throw new ArgumentNullException("parent");

            // Only this constructor registers the wrapper with a data set; the protected one
            // leaves it unattached.
            parent.RegisterAdgTable(this);
        }

        public DataRow Row { get; private set; }
        public DataTable DataTable { get; }

        internal void Delete(DataRow row)
        {
            row.Delete();

            if (row == Row)
                Row = null;
        }

        internal bool SetActive(int rrn)
        {
            // Is RRN valid?
            if(rrn < 0 || rrn >= DataTable.Rows.Count) 
                return false;

            Row = DataTable.Rows[rrn];
            return true;
        }
        internal void PrepareRow(DataRow row)
        {
            Row = row;
        }

        internal DataRow PrepareRow()
        {
            Row = DataTable.NewRow();
            return Row;
        }

        internal void AddRow()
        {
            DataTable.Rows.Add(Row);
        }

        internal void InsertRow(int rrn)
        {
            DataTable.Rows.InsertAt(Row, rrn);
        }

    }
}
