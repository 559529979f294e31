/*
 * A write-only record provider that sends records to one SQL Server table with SqlBulkCopy.
 * Records are collected in a buffer table from the derived class's source reader and sent each
 * time the buffer holds a block (the open's blocking factor), and at ForceEOD, Close and Dispose.
 * With no positive blocking factor the whole batch is sent at the end. Reading, positioning,
 * updating and deleting are not supported.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using MiscMessages = CYRIVO.DataGate.Client.Properties.MiscMessages;

namespace CYRIVO.DataGate.SqlServer
{
    /// <summary>
    /// Derived classes supply the connection and destination table through the protected Open, a
    /// SourceReader through DataProvider, and the two Ensure methods that bind that reader to the
    /// incoming data set or XML before each record is read.
    /// </summary>
    internal abstract class SqlBulkWriteFileBase : IFileData
    {
        private readonly FileAttr m_fileAttr;
        private SqlConnection m_connection;
        private SqlBulkCopy m_bulkCopy;
        private string m_destinationTable;
        private DataTable m_buffer;
        /// <summary>
        /// Set from the open's blocking factor. Zero means records are never sent automatically and
        /// only ForceEOD, Close or Dispose send them.
        /// </summary>
        private int m_blockSize;
        /// <summary>
        /// Counts every row added to the buffer since Open, including rows later dropped by a
        /// failing Flush. RRN reports the same value.
        /// </summary>
        private int m_recordCount;

        protected SqlBulkWriteFileBase(FileAttr fileAttr)
        {
            m_fileAttr = fileAttr;
            ExtendedResults = new Hashtable();
        }

        /// <summary>
        /// Dispose(false) does not call Close, so a finalized instance sends nothing; buffered rows
        /// reach the server only through ForceEOD, Close, Dispose or a full block.
        /// </summary>
        ~SqlBulkWriteFileBase()
        {
            Dispose(false);
        }

        public FileAttr CurrentFileAttr
        {
            get { return m_fileAttr; }
        }

        #region Open, close

        /// <summary>
        /// An implementation is expected to open or obtain its connection and then call the
        /// protected Open overload, which AddRecord requires.
        /// </summary>
        public abstract void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileObj);

        /// <summary>
        /// The query-based open does not apply to a bulk writer, so it always fails with
        /// dgENOTIMPL.
        /// </summary>
        public void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr,
            string queryFile, string query, string[] queryKeys, KeyUsages[] queryKeyUsages, AdgDataSet ds)
        {
            throw new dgException(dgErrorNumber.dgENOTIMPL);
        }

        /// <summary>
        /// Prepares the copy into the table over an open connection, which stays the caller's.
        /// </summary>
        protected void Open(FileOpenAttr openAttr, SqlConnection connection, string destinationTable)
        {
            // A zero or negative blocking factor becomes 0. For SqlBulkCopy a BatchSize of 0 sends
            // each WriteToServer call as one batch. With a factor of 100, every block of 100
            // records goes out as one batch.
            m_blockSize = openAttr.BlockingFactor > 0 ? openAttr.BlockingFactor : 0;
            // The timeout comes from the open attributes only when they contain the
            // BulkCopyTimeout key. Otherwise the application default is used.
            m_bulkCopy = new SqlBulkCopy(connection)
            {
                DestinationTableName = destinationTable,
                BulkCopyTimeout = openAttr.ContainsKey("BulkCopyTimeout") ? openAttr.BulkCopyTimeout : AdgFactory.AppDefaultBulkCopyTimeout,
                BatchSize = m_blockSize
            };
            m_connection = connection;
            m_destinationTable = destinationTable;
            // The buffer is rebuilt on the first record after this open, and the record count (and
            // RRN) restarts at zero.
            m_buffer = null;
            m_recordCount = 0;
        }

        /// <summary>
        /// Read on each record, both to build the buffer's schema and to fill each row.
        /// </summary>
        protected abstract SourceReader DataProvider { get; }

        /// <summary>
        /// Called before every record so the reader reads from the data set passed to AddRecord.
        /// </summary>
        protected abstract void EnsureDataSetSourceReader(AdgDataSet ds);

        protected abstract void EnsureXmlSourceReader(XmlReader rdr, AdgDataSet ds);

        /// <summary>
        /// Sends the buffered records. The buffer is emptied even when the copy fails, and the
        /// error tells how many records were not written.
        /// </summary>
        private void Flush()
        {
            // Nothing to send before the first record, after Close, or when the last block has
            // just been flushed.
            if (m_buffer == null || m_buffer.Rows.Count == 0)
                return;

            try
            {
                m_bulkCopy.WriteToServer(m_buffer);
            }
            catch (Exception ex) when (!(ex is dgException))
            {
                // The count is taken before the finally clears the buffer. For example, if a full
                // block of 100 rows fails, the message reports 100.
                int lost = m_buffer.Rows.Count;
                string msg = string.Format(MiscMessages.Culture, MiscMessages.SqlBulkWriteFileBase_ErrorFmt, m_destinationTable, lost);
                // A SqlException's Number becomes the native error, and any other exception gives
                // 0. A dgException is excluded by the filter and passes through unwrapped.
                throw new dgException(dgErrorNumber.dgESQLSERVER, (ex as SqlException)?.Number ?? 0,
                    dgErrorClass.dgEC_SqlServer, msg, ex.Message, ex);
            }
            finally
            {
                // Clearing the rows (but keeping the table's columns) stops a failed block from
                // being resent by the next Flush or Close. The same table is then reused for the
                // next block.
                m_buffer.Clear();
            }
        }

        public void Close()
        {
            // Calling Close before Open, or a second time, does nothing.
            if (m_bulkCopy == null)
                return;
            try
            {
                // If this Flush throws, the finally below still disposes the copy. The provider is
                // then closed, and a later AddRecord fails with dgEaNOFILE. The connection itself
                // is left open for its owner.
                Flush();
            }
            finally
            {
                ((IDisposable)m_bulkCopy).Dispose();
                m_bulkCopy = null;
                m_buffer = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing sends what is still buffered.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
                Close();
        }

        /// <summary>
        /// The member name and attributes are ignored; the call only sends whatever is buffered
        /// now.
        /// </summary>
        public void ForceEOD(string memberName, FileOpenAttr openAttr)
        {
            Flush();
        }

        #endregion

        #region Writing

        private void AddBufferedRecord()
        {
            // Refuses records before Open and after Close.
            if (m_bulkCopy == null)
                throw new dgException(dgErrorNumber.dgEaNOFILE);

            // The buffer is created lazily, so its columns come from the reader bound by the
            // Ensure call just made.
            if (m_buffer == null)
                m_buffer = DataProvider.CreateDestinationTable();

            DataRow row = m_buffer.NewRow();
            try
            {
                // A failed read leaves the row out of the buffer and the count unchanged.
                DataProvider.ReadRecord(row);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                // The 1-based number of the failing record: after 41 records have been added, a
                // failure on the next reports 42. Only conversion and argument errors are wrapped;
                // other exceptions propagate as thrown.
                string msg = string.Format(MiscMessages.Culture, MiscMessages.SqlBulkWriteFileBase_ErrRecNumFmt, m_recordCount + 1);
                throw new dgException(dgErrorNumber.dgEaBADREC, m_recordCount + 1, dgErrorClass.dgEC_Access, msg, ex.Message, ex);
            }
            m_buffer.Rows.Add(row);
            m_recordCount++;

            // With a block size of 3, the third record triggers Flush and leaves an empty buffer
            // for the fourth.
            if (m_blockSize > 0 && m_buffer.Rows.Count >= m_blockSize)
                Flush();
        }

        public void AddRecord(AdgDataSet ds)
        {
            // The reader must be bound before AddBufferedRecord reads from it.
            EnsureDataSetSourceReader(ds);
            AddBufferedRecord();
        }

        public void AddRecord(XmlReader xr, AdgDataSet ds)
        {
            EnsureXmlSourceReader(xr, ds);
            AddBufferedRecord();
        }

        /// <summary>
        /// The indicator array is ignored.
        /// </summary>
        public void AddRecord(AdgDataSet ds, char[] appIndicators)
        {
            AddRecord(ds);
        }

        #endregion

        #region Names and state

        public virtual string LibraryName
        {
            // The connection's database name, or null before the first Open.
            get { return m_connection?.Database; }
        }

        public virtual string FileName
        {
            get { return m_destinationTable; }
        }

        public virtual string MemberName
        {
            get { return FileName; }
        }

        /// <summary>
        /// A write-only provider is never at end of file and has no seek result or file length to
        /// report.
        /// </summary>
        public bool EOF
        {
            get { return false; }
        }

        public bool ExactSeek
        {
            get { return false; }
        }

        public uint FileLength
        {
            get { return 0; }
        }

        /// <summary>
        /// The records written through this provider so far.
        /// </summary>
        public int RecordCount
        {
            get { return m_recordCount; }
        }

        /// <summary>
        /// After a successful add, this is the 1-based number of the record just added.
        /// </summary>
        public int RRN
        {
            get { return m_recordCount; }
        }

        /// <summary>
        /// Only the first format, index 0, is ever in use.
        /// </summary>
        public int CurrentFormatIndex
        {
            get { return 0; }
        }

        public int FormatRequested
        {
            get { return 0; }
        }

        public int FormatToUse
        {
            get { return 0; }
        }

        public string GetFormatName(int iFormat)
        {
            return m_fileAttr.FormatAttrs[iFormat].Name;
        }

        /// <summary>
        /// Has no effect, since the format cannot change.
        /// </summary>
        public void ResetFormat()
        {
        }

        /// <summary>
        /// The bulk writer has the file's one format only.
        /// </summary>
        public void SetFormat(string Format)
        {
            // A case-insensitive ordinal comparison, so "rec1" matches a format named "REC1". A
            // matching name changes nothing.
            if (!string.Equals(Format, GetFormatName(0), StringComparison.OrdinalIgnoreCase))
            {
                string msg = string.Format(MiscMessages.Culture, MiscMessages.SqlBulkWriteFileBase_InvalidFormatFmt, Format);
                throw new dgException(dgErrorNumber.dgEaBADFRMT, 0, dgErrorClass.dgEC_Access, msg, string.Empty);
            }
        }

        /// <summary>
        /// Created empty in the constructor; nothing in this class adds to it.
        /// </summary>
        public Hashtable ExtendedResults { get; }

        #endregion

        #region Not supported by a bulk writer

        /// <summary>
        /// Every operation in this region throws dgENOTIMPL.
        /// </summary>
        public void ResetDevAttr(PrintDevAttr attr) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ResetPrintAttr(string memberName, FileOpenAttr openAttr) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ChangeCurrent(AdgDataSet ds) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ChangeRRN(AdgDataSet ds, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void CheckKey(AdgKeyTable keyTable) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void DeleteAllRecords() { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void DeleteCurrent() { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void DeleteKey(AdgKeyTable keyTable) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void DeleteRRN(int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReleaseCurrent() { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReleaseRRN(LockRequest lr, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReuseRRN(AdgDataSet ds, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void SeekKey(SeekMode mode, AdgKeyTable keyTable) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void SeekRRN(SeekMode mode, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }

        #endregion
    }
}
