/*
 * Tests data rows for equality over a fixed set of column names, for anything that takes an
 * IEqualityComparer of rows, such as LINQ set operations or dictionaries. Equals requires every
 * listed column to exist in each row's table, with names matched without regard to case. It then
 * compares the values through DataRowComparerSupport.AreEqual, so array values are compared by
 * contents. GetHashCode uses only the first listed column, so rows that Equals finds equal get
 * equal hash codes.
 */
namespace CYRIVO.DataGate.Client
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using CYRIVO.DataGate.Client.Properties;

    public sealed class DataRowColumnComparer<TRow> : IEqualityComparer<TRow> where TRow : DataRow
    {
        private readonly string[] m_columns;

        public DataRowColumnComparer(IEnumerable<DataColumn> columns)
        : this(columns != null ? columns.Select(c => c.ColumnName) : null)
        {
        }

        public DataRowColumnComparer(IEnumerable<string> columnNames)
        {
            // The names are copied into an array once. A null list leaves m_columns null, and then
            // Equals returns false for any pair of non-null rows.
            m_columns = columnNames != null ? columnNames.ToArray() : null;
        }

        private static bool HasAllColumns(TRow row, string[] colNames)
        {
            // Counts the distinct table column names that also appear in colNames. Example:
            // columns Id and Name against {"id","name"} give 2, which equals the length, so the
            // result is true.
            return row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)
            .Intersect(colNames, StringComparer.OrdinalIgnoreCase).Count() == colNames.Length;
        }

        public bool Equals(TRow leftRow, TRow rightRow)
        {
            if (leftRow == null)
                return rightRow == null;

            if (rightRow == null)
                return false;

            // The same row instance counts as equal to itself only when columns are set and
            // present, just as for distinct rows below.
            if (leftRow == rightRow)
                return m_columns != null && m_columns.Length != 0 && HasAllColumns(leftRow, m_columns);

            if (m_columns == null || m_columns.Length < 1 || !HasAllColumns(leftRow, m_columns) || !HasAllColumns(rightRow, m_columns))
                return false;

            // Deleted rows are rejected because their current values cannot be read through the
            // indexer.
            if (leftRow.RowState == DataRowState.Deleted || rightRow.RowState == DataRowState.Deleted)
                throw new InvalidOperationException(Strings.DataRowColumnComparer_CannotCompareDeletedRow);

            foreach (string colName in m_columns)
            {
                if (!DataRowComparerSupport.AreEqual(leftRow[colName], rightRow[colName]))
                    return false;
            }

            return true;
        }

        public int GetHashCode(TRow row)
        {
            if (row == null)
                throw new ArgumentNullException("row");

            if (row.RowState == DataRowState.Deleted)
                throw new InvalidOperationException(Strings.DataRowColumnComparer_CannotCompareDeletedRow);

            int hashCode = 0;

            // With no usable columns, every row hashes to 0.
            if (m_columns != null && HasAllColumns(row, m_columns) && m_columns.Length != 0)
            {
                object fieldObj = row[m_columns[0]];
                var fieldArray = fieldObj as Array;
                if (fieldArray != null)
                {
                    // A multi-dimensional array hashes by instance. This agrees with AreEqual,
                    // which treats such arrays as equal only through Equals.
                    if (fieldArray.Rank > 1)
                    {
                        hashCode = fieldObj.GetHashCode();
                    }
                    else if (fieldArray.Length > 0)
                    {
                        // A one-dimensional array hashes by its first element, so arrays with the
                        // same contents hash alike. An empty array hashes to 0.
                        object firstElement = fieldArray.GetValue(fieldArray.GetLowerBound(0));
                        hashCode = firstElement != null ? firstElement.GetHashCode() : 0;
                    }
                }
                else
                {
                    var vt = fieldObj as ValueType;
                    if (vt != null)
                        hashCode = vt.GetHashCode();
                    else
                        hashCode = fieldObj.GetHashCode();
                }
            }

            return hashCode;
        }
    }
}
