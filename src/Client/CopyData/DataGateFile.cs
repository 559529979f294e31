/*
 * Wraps one file opened through a FileAdapter and exposes its current record as a row of an
 * AdgDataSet. Open fills the dataset and takes the record format from its first table. Reading
 * goes SeekFirst then ReadNext, and each read replaces the single row held in the table. Writing
 * goes PrepareRow, then set values or CopyRow, then AddRecord. GenerateProgram, called on the
 * target with the source file, builds the target-to-source column map that CopyRow uses.
 */
namespace CYRIVO.DataGate.Client.CopyData
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;

    internal class DataGateFile : IDisposable
    {
        #region Member Variables
        protected FileAdapter m_file = null;
        private AdgDataSet m_ds;                        // Current active ADG Dataset
        private DataTable m_dataTable;                  // First Data table in m_ds.
        private DataRow m_activeDataRow;                // Current active DataRow
        private AdgKeyTable m_keyTable;
        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Only configures the adapter; nothing is opened until Open. For a read, Open keeps only
        /// the Arrival bit of the access mode set here.
        /// </summary>
        public DataGateFile(AdgConnection connection, string fileName, CYRIVO.DataGate.Common.AccessMode accessMode)
        {
            m_file = new FileAdapter
            {
                Connection = connection,
                FileName   = fileName,
                MemberName = "*FIRST",
                AccessMode = accessMode
            };
            m_file.OpenAttributes.FileLocks = CYRIVO.DataGate.Common.FileLocks.Auto;
           
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Does nothing once the adapter is closed, so Close and Dispose may both be called. The
        /// dataset is cleared before the adapter is closed.
        /// </summary>
        protected void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                if (m_file == null || m_file.Status == FileAdapter.AdapterStatus.Closed)
                    return;
                if (m_ds != null)
                {
                    m_ds.Clear();
                    m_ds = null;
                }
                m_file.Close();
            }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Most row operations check this and silently do nothing when the file is not open.
        /// </summary>
        public bool IsOpen { get { return m_file != null && m_file.Status == FileAdapter.AdapterStatus.Open; } }

        public bool HasRecordChanged { get; private set; }

        public AdgConnection Connection { get { return m_file?.Connection; } }

        public string PathName { get { return m_file?.FileName; } }

        public string RecordFormat { get; private set; }

        /// <summary>
        /// Returns 0 instead of asking the adapter when the file is not open.
        /// </summary>
        public long RRN { get { return this.IsOpen ? m_file.RRN : 0L; } }

        /// <summary>
        /// Each get opens a separate file object for the same path and disposes it once FormatLevel
        /// is built. It does not use this file's dataset.
        /// </summary>
        public FormatLevel FormatLevel
        {
            get
            {
                using (IFileObject fileObject = AdgFactory.NewFile(m_file.Connection, m_file.FileName))
                    return new FormatLevel(fileObject);
            }
        }
        #endregion

        #region Implementation methods
        public void Open(bool forWrite)
        {
            this.Open(forWrite, "*FIRST");
        }

        public void Open(bool forWrite, string member)
        {
            // A read open keeps the arrival order it was given. A write open stays plain ReadWrite,
            // under which the target's records can still be deleted one by one.
            m_file.AccessMode               = forWrite ? CYRIVO.DataGate.Common.AccessMode.ReadWrite
                                                       : CYRIVO.DataGate.Common.AccessMode.Read | (m_file.AccessMode & CYRIVO.DataGate.Common.AccessMode.Arrival);
            // Set before OpenCommon so that it applies to this open.
            m_file.OpenAttributes.BlockingFactor = -1;
            OpenCommon(member);
        }

        private void OpenCommon( string member )
        {
            m_file.MemberName = member;
            // A null dataset leaves RecordFormat, the table and the key table from any earlier
            // open unchanged.
            m_file.OpenNewAdgDataSet(out m_ds);
            if (m_ds != null)
            {
                RecordFormat  = m_ds.Tables[0].TableName;
                m_dataTable = m_ds.Tables[RecordFormat];
                // Only a string "key" extended property yields a key table. Without one, SeekFirst
                // positions by RRN.
                if (m_dataTable.ExtendedProperties["key"] is string)
                {
                    m_keyTable = m_ds.NewKeyTable(RecordFormat);
                }
                else
                {
                    m_keyTable = null;
                }
          }
            
        }

        public void Close()
        {
            this.Dispose();
        }

        // Description: Prepares for new record/row
        public void PrepareRow()
        {
            // Must be called after Open and before setting values or calling AddRecord, because
            // the setters and CopyRow write into this row.
            m_activeDataRow = m_ds.PrepareRow(RecordFormat);
        }

        public void AddRecord()
        {
            if (!IsOpen || m_file == null)
                return;

            //ADD
            m_dataTable.Rows.Add(m_activeDataRow);
            // Makes the just-added last row the active one, so the adapter writes this row.
            m_ds.SetActive(RecordFormat, m_dataTable.Rows.Count - 1);

            //ADD
            m_file.AddRecord(m_ds);

            HasRecordChanged = false;

            // Removes the local row after the write so the table does not grow with each added
            // record. The next record needs a new PrepareRow.
            this.DeleteRow();
        }

        public void DeleteRow()
        {
            if (!IsOpen)
                return;
            m_activeDataRow.Delete();
            // AcceptChanges makes the deletion final. The active row is then cleared, so another
            // read or PrepareRow is needed before any value access.
            m_dataTable.AcceptChanges();
            m_activeDataRow = null;
            HasRecordChanged = false;
        }

        /// <summary>
        /// Turns a dgException raised while opening into its error number and returns dgEOK on
        /// success. Any other exception is not caught.
        /// </summary>
        public CYRIVO.DataGate.Common.dgErrorNumber TryOpenForWrite(string member)
        {
            try 
            { 
                this.Open(true, member);    
            }
            catch (CYRIVO.DataGate.Common.dgException ex) 
            {
                return ex.Error;
            }
            return CYRIVO.DataGate.Common.dgErrorNumber.dgEOK;
        }

        public void TryDeleteAllRecords(out string error)
        {
            error = null;

            // An empty file returns at once with error still null.
            if (this.m_file.RecordCount == 0L)
                return;

            try
            {
                this.SeekFirst();
                // The loop ends only by an exception. Reaching end of file (dgEaEOF) is the normal
                // exit and leaves error null; any other dgException leaves its message in error.
                // Each record is read with the default lock request before DeleteCurrent removes
                // it.
                while (true)
                {
                    this.ReadNext(true);
                    this.DeleteRecord();
                }
            }
            catch (CYRIVO.DataGate.Common.dgException ex)
            {
                if (ex.Error == CYRIVO.DataGate.Common.dgErrorNumber.dgEaEOF)
                    return;

                error = ex.Message;
            }
        }

        public void SeekFirst()
        {
            if (m_keyTable == null)
            {
                m_file.SeekRRN(CYRIVO.DataGate.Common.SeekMode.First, 0);
            }
            else
            {
                // Keyed files seek First through the key table after KeyPartCount is set to 0;
                // other files seek First by RRN.
                m_keyTable.KeyPartCount = 0;
                m_file.SeekKey(CYRIVO.DataGate.Common.SeekMode.First, m_keyTable);
            }
        }

        public void ReadNext(bool lockRecord)
        {
            if (!IsOpen)
                return;
            // Clearing first leaves the newly read record as the last row, which becomes the
            // active row.
            m_dataTable.Rows.Clear();

            if (lockRecord)
                m_file.ReadSequential( m_ds, CYRIVO.DataGate.Common.ReadSequentialMode.Next, 
                                              CYRIVO.DataGate.Common.LockRequest.Default);
            else
                m_file.ReadSequential(m_ds, CYRIVO.DataGate.Common.ReadSequentialMode.Next, 
                                              CYRIVO.DataGate.Common.LockRequest.NoLock);

            m_activeDataRow = m_dataTable.Rows[m_dataTable.Rows.Count - 1];
            // Marks the fresh row unchanged, so HasRecordChanged starts false and only later edits
            // count as changes.
            m_activeDataRow.AcceptChanges();
            HasRecordChanged = false;
        }

        public void DeleteRecord()
        {
            m_file.DeleteCurrent();
            HasRecordChanged = false;
        }

        public long RecordCount()
        {
            // Builds a "file/member" path from the adapter's file object and current member, and
            // returns that member's active record count.
            using (IMember member = 
                   AdgFactory.NewMember(m_file.Connection, m_file.FileObject.ToString() + "/" + m_file.MemberName))
            {
                return member.ActiveRecords;
            }
        }
        #endregion

        #region Program file manipulation
        public void CopyRow( DataGateFile fileSource, IEnumerable<KeyValuePair<int,int>> program)
        {
            foreach (var map in program)
            {
                // map.Key is a target column and map.Value is a source column, as GenerateProgram
                // produces them.
                var colType2 = this.m_dataTable.Columns[map.Key].DataType;
                var value2 = fileSource.m_activeDataRow[map.Value];
                // A null or DBNull source value for a value-type or array column becomes
                // DBNull.Value instead of going through Convert.ChangeType. Other values are
                // converted to the target column type with the invariant culture, so a source
                // string "12.5" becomes 12.5m in a decimal column.
                if ((colType2.IsValueType || colType2.IsArray) && 
                     (value2 == null || value2 is System.DBNull))
                {
                    value2 = DBNull.Value;
                }
                else
                {
                    value2 = Convert.ChangeType(value2, colType2, CultureInfo.InvariantCulture);
                }
                // Writes the row directly rather than through SetColumnValue, so HasRecordChanged
                // is not set and no open check is made.
                this.m_activeDataRow[map.Key] = value2;
            }
  
        }
        #endregion

        #region Field value access
        public string GetAlphaValue( int column )
        {
            // Trims trailing spaces and NUL characters, so a fixed-width "ABC  " reads as "ABC". A
            // DBNull cell reads as an empty string.
            return this.m_activeDataRow.ItemArray[column].ToString().TrimEnd(' ', '\0');
        }

        public void SetAlphaValue( int column, object newValue )
        {
            if (m_activeDataRow.ItemArray[column] is System.DBNull)
            {
                this.SetColumnValue(column, newValue);
                return;
            }
            // A value is written only when it differs after trimming, so setting "ABC " over a
            // stored "ABC   " leaves both the row and HasRecordChanged untouched. A DBNull cell is
            // always written.
            if (this.GetAlphaValue(column) != ((string)newValue).TrimEnd(new char[]{ }))
                this.SetColumnValue(column, newValue);
        }

        protected DateTime GetDateTimeValue(int column)
        {
            return (DateTime)this.m_activeDataRow.ItemArray[column];
        }

        protected void SetDateTimeValue(int column, object newValue)
        {
            if (m_activeDataRow.ItemArray[column] is System.DBNull)
            {
                this.SetColumnValue(column, newValue);
                return;
            }
            if (this.GetDateTimeValue(column) != (DateTime)newValue)
                this.SetColumnValue(column, newValue);
        }

        protected int GetIntValue(int column)
        {
            // decimal.ToInt32 drops the fraction toward zero, so 7.9 reads as 7, and it throws
            // OverflowException outside the int range.
            return decimal.ToInt32(this.GetDecimalValue(column));
        }

        protected void SetIntValue(int column, object newValue)
        {
            // Int columns are stored and compared as decimals.
            this.SetDecimalValue(column, newValue);
        }

        public void SetColumnValue( int column, object NewValue )
        {
            // A file that is not open ignores the write.
            if (!this.IsOpen)
                return;
            this.m_activeDataRow[column] = NewValue;
            this.HasRecordChanged = true;
        }

        protected decimal GetDecimalValue(int column)
        {
            return (decimal)this.m_activeDataRow.ItemArray[column];
        }

        protected void SetDecimalValue(int column, object newValue)
        {
            if (m_activeDataRow.ItemArray[column] is System.DBNull)
            {
                this.SetColumnValue(column, newValue);
                return;
            }
            // Compares numerically after Convert.ToDecimal, so setting 5 over a stored 5.00 writes
            // nothing.
            if (this.GetDecimalValue(column) != Convert.ToDecimal(newValue, CultureInfo.InvariantCulture))
                this.SetColumnValue(column, newValue);
        }
        #endregion

        #region Utility
        /// <summary>
        /// Builds a map from each target column index (this file) to a source column index (file).
        /// By index, it pairs columns up to the length of the shorter list, so a 5-column target
        /// and a 7-column source give 0→0 through 4→4 when drops are allowed. By name, it matches
        /// case-insensitively and takes the first source match. bDropsOK allows unmapped source
        /// columns and bMissingOK allows unmapped target columns; otherwise
        /// InvalidOperationException is thrown.
        /// </summary>
        internal Dictionary<int,int> GenerateProgram(DataGateFile file, bool bMapByIndex, bool bDropsOK, bool bMissingOK)
        {
            IEnumerable<DataColumn> targetcols = this.m_ds.Tables[0].Columns.Cast<DataColumn>();
            // Materialised as lists, so the repeated Count and ElementAt calls below index a list
            // instead of recasting the column collection.
            targetcols = targetcols.ToList();

            IEnumerable<DataColumn> sourcecols = file.m_ds.Tables[0].Columns.Cast<DataColumn>();
            sourcecols = sourcecols.ToList();

            Dictionary<int,int> program = new Dictionary<int,int>( Math.Min( sourcecols.Count(), targetcols.Count()));

            if (bMapByIndex)
            {
                if ( !bDropsOK && (targetcols.Count() < sourcecols.Count()))
                    throw new InvalidOperationException(Properties.DataAgentMessages.DataAccess_DroppedFields);

                if (!bMissingOK && (targetcols.Count() > sourcecols.Count()))
                        throw new InvalidOperationException(Properties.DataAgentMessages.DataAccess_MissingFields);

                for (int i = 0;
                    (i < targetcols.Count()) && (i < sourcecols.Count());
                    ++i)
                {
                    program.Add(i, i);
                }
            }
            else
            {
                for (int col = 0; col < targetcols.Count(); col++)
                {
                    var tcol = targetcols.ElementAt(col);
                    // Starting at bMissingOK lets an unmatched target column pass without a
                    // mapping. For example, target A,B,C against source a,b maps 0→0 and 1→1 and
                    // leaves C unset.
                    bool bFoundColumn = bMissingOK;
                    for (int fcol = 0; fcol < sourcecols.Count(); fcol++)
                    {
                        var fcolname = sourcecols.ElementAt(fcol).ColumnName;
                        if ( string.Compare( tcol.ColumnName, fcolname, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            program.Add(col, fcol);
                            bFoundColumn = true;
                            break;
                        }
                    }
                    if (!bFoundColumn)
                        throw new InvalidOperationException(Properties.DataAgentMessages.DataAccess_MissingFields);
                }
                // Counts as dropped every source column beyond the number of mappings made.
                if (!bDropsOK && (program.Count < sourcecols.Count()))
                    throw new InvalidOperationException(Properties.DataAgentMessages.DataAccess_DroppedFields);
            }

            return program;
        }

        internal bool IsSameAs(DataGateFile tgtFile)
        {
            // Throws ArgumentException when the other file is null or has no adapter; otherwise it
            // compares the two adapters' file objects.
            if ((tgtFile == null) || tgtFile.m_file == null)
                throw new ArgumentException("tgtFile");
            return DataGateFileHelpers.IsSameObjectAs(tgtFile.m_file.FileObject, m_file.FileObject);
        }
        #endregion
    }
}
