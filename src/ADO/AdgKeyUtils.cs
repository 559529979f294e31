/*
 * Reads, copies and compares keys held as AdgKeyTable objects, where a key is the first
 * KeyPartCount columns of the table's single Row. GetKey fills a key from a DataRow by column name
 * and Copy duplicates one. TotalMatchingParts counts how many leading parts match, and both
 * GetCommonValueKeyPartCount and ExactMatch build on that count.
 */
using CYRIVO.DataGate.Client;
using System;
using System.Data;
using System.Linq;

namespace CYRIVO.DataGate.ADO
{
    public static class AdgKeyUtils
    {
        public static int GetCommonValueKeyPartCount(AdgKeyTable key1, AdgKeyTable key2)
        {
            if (key1 == null || key2 == null)
                throw new ArgumentNullException("key1");

            // Only the parts both keys hold are compared, with key2's Row as the right side, so
            // keys of 3 and 2 parts give at most 2.
            int pmax = Math.Min(key1.KeyPartCount, key2.KeyPartCount);
            return TotalMatchingParts(key1, pmax, key2.Row);
        }

        public static AdgKeyTable GetKey(this DataRow row, AdgDataSet ds, int cKeyParts)
        {
            if (ds == null)
                throw new ArgumentNullException("ds");
            if (row == null)
                throw new ArgumentNullException("row");

            var key = ds.NewKeyTable(ds.CurrentFormatIndex);
            var dcc = key.DataTable.Columns;
            // Clamps the request to the key table's column count, so asking for 5 parts with 3 key
            // columns gives a 3-part key.
            cKeyParts = Math.Min(cKeyParts, dcc.Count);
            for (int i = 0; i < cKeyParts; i++)
                key.Row[i] = row[dcc[i].ColumnName];
            key.KeyPartCount = cKeyParts;
            return key;
        }
        public static AdgKeyTable Copy(this AdgKeyTable kt)
        {
            if (kt == null)
                throw new ArgumentNullException("kt");

            var retvar = new AdgKeyTable(kt.DataTable);
            var seq = kt.DataTable.Columns.Cast<DataColumn>().Take(kt.KeyPartCount);
            foreach (var c in seq)
                retvar.Row[c.ColumnName] = kt.Row[c];

            retvar.KeyPartCount = kt.KeyPartCount;
            return retvar;
        }

        public static int TotalMatchingParts(this AdgKeyTable key, int maxParts, DataRow rightRow)
        {
            // The same row object matches itself without reading any values. This test comes
            // before the null check, so two null rows also count as matching up to the limit.
            if (object.ReferenceEquals(key.Row, rightRow))
                return Math.Min(key.KeyPartCount, maxParts);

            if (key.Row == null || rightRow == null)
                return 0;

            // Deleted rows have no current values to read, so comparing one throws.
            if (key.Row.RowState == DataRowState.Deleted || rightRow.RowState == DataRowState.Deleted)
                throw new InvalidOperationException(CYRIVO.DataGate.Client.Properties.MiscMessages.AdgKeyUtils_CompareDeletedRow);

            int pmax = Math.Min(key.KeyPartCount, maxParts);
            var cc = key.DataTable.Columns;
            int ixMatch;
            // Counting stops at the first unequal part, so key (A, B, C) against row (A, X, C)
            // gives 1, not 2.
            for (ixMatch = 0; ixMatch < pmax; ixMatch++)
                if (!DataRowComparerSupport.AreEqual(key.Row[ixMatch], rightRow[cc[ixMatch].ColumnName]))
                    break;
            return ixMatch;
        }

        public static bool ExactMatch(this AdgKeyTable key, DataRow rightRow)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // True only when every key part matches, so a key with zero parts matches any row that
            // is not deleted.
            return key.KeyPartCount == TotalMatchingParts(key, key.KeyPartCount, rightRow);
        }
    }
}
