/*
 * Record access on a SQL Server member table through server cursors. A positioning operation
 * (seek, keyed read, range) opens the main cursor on a query from SqlQueryGenerator; sequential
 * reads fetch from it, and when it runs out they move on to the neighbouring section query (for
 * example from the records equal to a key to the records after it), so reads continue past the
 * first query. Writes go through the cursor (sp_cursor). Relative record numbers have no meaning
 * in a SQL table, so the RRN operations other than seeking to the first or last record are not
 * supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// Abstract base for reading and writing one member: derived classes provide Open, the
    /// sequential fetch and the keyed cursor, and the protected setters are the only way QueryGen
    /// and CursorManager get values here. Every record operation goes through EnsureOpen, so until
    /// CursorManager is set, or after Dispose, it fails with dgEaNOFILE.
    /// </summary>
    internal abstract class SqlFileDataCommon : ISqlFileData
    {
        protected SqlFileObject m_fileObj;
        protected SqlMember m_memberObj;
        protected LockRequest m_defaultRecordLockMeaning;
        protected AccessMode m_accessMode;
        protected FormatState m_formatState;

        private SqlColFile m_colAttr;
        /// <summary>
        /// Query parameters shared by the query generator and the main cursor: GetKeyQuery,
        /// GetRangeQuery and GetNextQuery fill this list, OpenCursor passes it to
        /// CursorManager.Open, and ReadRandomKey replaces it with the key cursor's own list.
        /// </summary>
        private List<CursorFetchParameter> m_keyParms = new List<CursorFetchParameter>();
        /// <summary>
        /// Copy of the key from the last keyed positioning; GetNextQuery builds the neighbouring
        /// section from it. Seeking to first, last or a range sets it to null, and
        /// ReadSequentialEqual falls back to it when no key is given.
        /// </summary>
        private AdgKeyTable m_lastKey;
        /// <summary>
        /// Cleared by OpenCursor, set by Fetch from the last read, and forced true by
        /// ReadIntoDataSet when a read yields no record.
        /// </summary>
        private bool m_eof;

        protected SqlFileDataCommon(AdgDataSet ds)
        {
            OpenDataSet = ds;
            ExtendedResults = new Hashtable();
        }

        /// <summary>
        /// Dispose(false) releases nothing in this class; only the disposing path below touches the
        /// cursor and member.
        /// </summary>
        ~SqlFileDataCommon()
        {
            Dispose(false);
        }

        #region Open state

        public AdgDataSet OpenDataSet { get; protected set; }

        protected SqlQueryGenerator QueryGen { get; set; }

        protected SqlCursorManager CursorManager { get; set; }

        /// <summary>
        /// The generator switches keyless files to arrival sequence, so its mode decides.
        /// </summary>
        protected bool IsArrivalMode
        {
            get { return (QueryGen.Mode & AccessMode.Arrival) == AccessMode.Arrival; }
        }

        public AccessMode Mode
        {
            get { return m_accessMode; }
        }

        public SqlFileObject FileObject
        {
            get { return m_fileObj; }
        }

        public SqlMember Member
        {
            get { return m_memberObj; }
        }

        /// <summary>
        /// Built on first use from this object and the member, then cached for the life of the
        /// object.
        /// </summary>
        internal SqlColFile ColumnAttributes
        {
            get { return m_colAttr ?? (m_colAttr = new SqlColFile(this, m_memberObj)); }
        }

        public AdgConnection Connection
        {
            get { return m_fileObj.Connection; }
        }

        /// <summary>
        /// Records are read and written on the source's second connection, so cursors stay apart
        /// from the object management work on the main one.
        /// </summary>
        public SqlConnection SqlSession
        {
            get { return m_fileObj.Source.FileDataConnection; }
        }

        public string DatabaseName
        {
            get { return m_memberObj.DatabaseName; }
        }

        public string OwnerName
        {
            get { return m_memberObj.OwnerName; }
        }

        public string ObjectName
        {
            get { return m_memberObj.ObjectName; }
        }

        public FileAttr CurrentFileAttr
        {
            get { return m_fileObj.FileAttr; }
        }

        public abstract void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr,
            string queryFile, string query, string[] queryKeys, KeyUsages[] queryKeyUsages, AdgDataSet ds);

        public abstract void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileObj);

        protected abstract void ReadSequentialCommon(DataRow row, GenericReadMode mode, ref bool bIsEOF);

        protected abstract SqlCursorManager GetKeyCursor(GenericReadMode readMode, LockRequest lr, AdgKeyTable keyTable,
            out List<CursorFetchParameter> parms);

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both references are set to null, so a second Dispose is harmless through the
        /// null-conditional calls, and later record calls fail in EnsureOpen.
        /// </summary>
        protected virtual void Dispose(bool bIsDisposing)
        {
            if (bIsDisposing)
            {
                CursorManager?.Dispose();
                CursorManager = null;
                m_memberObj?.Dispose();
                m_memberObj = null;
            }
        }

        /// <summary>
        /// Default is replaced by the record lock chosen for this open file; any explicit request
        /// passes through unchanged.
        /// </summary>
        private LockRequest GetLock(LockRequest lr)
        {
            return lr == LockRequest.Default ? m_defaultRecordLockMeaning : lr;
        }

        private void EnsureOpen()
        {
            if (CursorManager == null)
                throw new dgException(dgErrorNumber.dgEaNOFILE);
        }

        /// <summary>
        /// Makes the main cursor run the query; the earlier one is closed first.
        /// </summary>
        private void OpenCursor(string query, LockRequest lr)
        {
            EnsureOpen();
            Connection.Canceler.ThrowIfCancellationRequested();
            // The same cursor manager is reused, so the previous server cursor is closed before
            // the new query opens.
            CursorManager.Close();
            CursorManager.Open(query, GetLock(lr), m_keyParms);
            // A freshly opened cursor has not reached its end yet.
            m_eof = false;
        }

        #endregion

        #region Positioning

        public void SeekKey(SeekMode mode, AdgKeyTable keyTable)
        {
            switch (mode)
            {
                // First and Last are handled before the IsSeekable check and never touch keyTable,
                // so callers such as SeekRRN and ReadSequential pass null for them; every other
                // mode needs a key table.
                case SeekMode.First:
                    m_lastKey = null;
                    OpenCursor(QueryGen.GetAllRecordsQuery(SqlQueryGenerator.SelectStarFromQueryStub), LockRequest.Default);
                    return;
                case SeekMode.Last:
                    // The descending query makes a read of the previous record return the last.
                    m_lastKey = null;
                    OpenCursor(QueryGen.GetAllRecordsDescQuery(SqlQueryGenerator.SelectStarFromQueryStub), LockRequest.Default);
                    return;
            }

            if (!mode.IsSeekable())
                throw new dgException(dgErrorNumber.dgEaINVMODE);
            keyTable.FixHiValues();

            GenericReadMode readMode;
            // Equal stays Equal, Greater and SetGT both become Greater, and every other seekable
            // mode becomes GTEQ.
            switch (mode)
            {
                case SeekMode.Equal:
                    readMode = GenericReadMode.Equal;
                    break;
                case SeekMode.Greater:
                case SeekMode.SetGT:
                    readMode = GenericReadMode.Greater;
                    break;
                default:
                    readMode = GenericReadMode.GTEQ;
                    break;
            }

            string query = QueryGen.GetKeyQuery(SqlQueryGenerator.SelectStarFromQueryStub, m_keyParms, readMode, keyTable, true, out _);
            // A copy is kept so that later changes to the caller's key table cannot alter the
            // section queries Fetch builds from m_lastKey.
            m_lastKey = keyTable.Copy();
            OpenCursor(query, LockRequest.Default);
        }

        /// <summary>
        /// Only the ends of the member can be reached by record number.
        /// </summary>
        public void SeekRRN(SeekMode mode, int RRN)
        {
            // The record number itself is ignored; only the direction matters.
            if (mode != SeekMode.First && mode != SeekMode.Last)
                throw new dgException(dgErrorNumber.dgENOTIMPL);
            SeekKey(mode, null);
        }

        public void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
        {
            EnsureOpen();
            // The third argument is true only when the generator is in keyed mode rather than
            // arrival sequence.
            var query = QueryGen.GetRangeQuery(new StringBuilder(SqlQueryGenerator.SelectStarFromQueryStub), mode, !IsArrivalMode,
                firstKey, rangeFirst, lastKey, rangeLast, m_keyParms);
            // Clearing the key means later section queries get no key from this range positioning.
            m_lastKey = null;
            OpenCursor(query.ToString(), LockRequest.Default);
        }

        public bool EOF
        {
            get { return m_eof; }
        }

        public bool ExactSeek
        {
            // Always false.
            get { return false; }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Fetches the next record in the given direction into the row, moving on to the next
        /// section query when the current cursor runs out. Returns false at the end of the file.
        /// </summary>
        private bool Fetch(DataRow row, GenericReadMode mode, LockRequest lr)
        {
            EnsureOpen();
            bool isEOF = false;
            ReadSequentialCommon(row, QueryGen.TranslateReadMode(mode), ref isEOF);

            // Only Next and Previous continue into the neighbouring section. For example, after
            // SeekKey(Equal, K) the cursor holds the records equal to K; when Next runs out,
            // GetNextQuery gives the query for the records after K, the cursor is reopened on it
            // and the read is retried. Other modes stop at the first end.
            while (isEOF && (mode == GenericReadMode.Next || mode == GenericReadMode.Previous))
            {
                string query;
                try
                {
                    query = QueryGen.GetNextQuery(SqlQueryGenerator.SelectStarFromQueryStub, mode, m_keyParms, m_lastKey);
                }
                catch (dgException ex) when (ex.Error == dgErrorNumber.dgEaEOF)
                {
                    break;
                }

                // The continued cursor is opened with the caller's lock request, whereas the
                // positioning calls open with the default lock.
                OpenCursor(query, lr);
                // ReadSequentialCommon only sets the flag, so it has to be reset before each
                // retry.
                isEOF = false;
                ReadSequentialCommon(row, QueryGen.TranslateReadMode(mode), ref isEOF);
            }

            m_eof = isEOF;
            return !isEOF;
        }

        /// <summary>
        /// Reads into a new row of the data set, which is added only when a record was found.
        /// </summary>
        private void ReadIntoDataSet(AdgDataSet ds, GenericReadMode mode, LockRequest lr, dgErrorNumber notFound,
            Func<DataRow, bool> accept = null)
        {
            // The row is prepared for the current format and is added to the data set only when a
            // record was fetched and, where a filter is given, accepted.
            m_formatState.SetContextForRead();
            int iFormat = m_formatState.CurrentFormatIndex;
            DataRow row = ds.PrepareRow(iFormat);
            if (!Fetch(row, mode, lr) || (accept != null && !accept(row)))
            {
                // A rejected record also marks end of file, so ReadSequentialEqual reports the end
                // of the equal keys like a real end.
                m_eof = true;
                throw new dgException(notFound);
            }
            ds.AddPreparedRowAndSetActive(iFormat);
        }

        public void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr)
        {
            switch (mode)
            {
                case ReadSequentialMode.First:
                    SeekKey(SeekMode.First, null);
                    ReadIntoDataSet(ds, GenericReadMode.Next, lr, dgErrorNumber.dgEaEOF);
                    return;
                case ReadSequentialMode.Last:
                    SeekKey(SeekMode.Last, null);
                    ReadIntoDataSet(ds, GenericReadMode.Previous, lr, dgErrorNumber.dgEaEOF);
                    return;
                default:
                    // The remaining modes are cast straight to GenericReadMode, so their numeric
                    // values must match that enumeration.
                    ReadIntoDataSet(ds, (GenericReadMode)mode, lr, dgErrorNumber.dgEaEOF);
                    return;
            }
        }

        /// <summary>
        /// Writes the record as a fmt0 element whose attributes f0, f1, ... hold the field values.
        /// </summary>
        public void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr)
        {
            // Without a data set the one opened with the file is used.
            AdgDataSet dataSet = ds ?? OpenDataSet;
            ReadSequential(dataSet, mode, lr);
            DataRow row = dataSet.ActiveRow;
            object[] values = row.ItemArray;

            // The element is named after the current format index, so only format 0 yields fmt0.
            xw.WriteStartElement("fmt" + m_formatState.CurrentFormatIndex.ToString(CultureInfo.InvariantCulture));
            int i = 0;
            foreach (ISqlColumnData column in ColumnConverters.FromTable(ColumnAttributes.Format, row.Table, values))
            {
                string text = column.ToXmlString();
                if (text != null)
                    xw.WriteAttributeString("f" + i.ToString(CultureInfo.InvariantCulture), text);
                // The counter advances even when a column writes no text, so attribute numbers
                // stay positional; for example, the fourth column is always f3 even if f2 was
                // skipped.
                i++;
            }
            xw.WriteEndElement();
        }

        /// <summary>
        /// Reads the next record in the direction when its key equals the key given (or, without
        /// one, the key of the last positioning).
        /// </summary>
        public void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable)
        {
            // An explicit key wins over the last positioning key; with neither, the read fails
            // with dgEaKEYNOTFND before anything is fetched.
            AdgKeyTable key = keyTable ?? m_lastKey;
            if (key == null)
                throw new dgException(dgErrorNumber.dgEaKEYNOTFND);

            GenericReadMode readMode = mode == ReadEqualMode.NextEqual ? GenericReadMode.Next : GenericReadMode.Previous;
            // The record is fetched first and then compared with the key; a mismatch is reported
            // as dgEaEOF.
            ReadIntoDataSet(ds, readMode, lr, dgErrorNumber.dgEaEOF, row => key.ExactMatch(row));
        }

        /// <summary>
        /// Positions on the key and reads the first record there; later sequential reads go on
        /// from it.
        /// </summary>
        public void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable)
        {
            EnsureOpen();
            // FixHiValues acts on the caller's key table before it is copied into m_lastKey.
            keyTable.FixHiValues();

            List<CursorFetchParameter> parms;
            // The key cursor replaces the main cursor. The old one is disposed, and its parameters
            // become the ones later section queries use, so sequential reads continue from this
            // key.
            SqlCursorManager keyCursor = GetKeyCursor((GenericReadMode)mode, GetLock(lr), keyTable, out parms);
            CursorManager.Dispose();
            CursorManager = keyCursor;
            m_keyParms = parms;
            m_lastKey = keyTable.Copy();

            // A missing key is reported as dgEaNOTFND rather than end of file.
            ReadIntoDataSet(ds, GenericReadMode.Next, lr, dgErrorNumber.dgEaNOTFND);
        }

        public void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst,
            AdgKeyTable lastKey, RangeLast rangeLast)
        {
            SeekRange(mode, firstKey, rangeFirst, lastKey, rangeLast);
            // Last reads backwards from the end of the range; every other range mode reads
            // forwards.
            ReadIntoDataSet(ds, mode == RangeMode.Last ? GenericReadMode.Previous : GenericReadMode.Next, lr, dgErrorNumber.dgEaEOF);
        }

        /// <summary>
        /// Fails with dgEaNOTFND when no record has the key.
        /// </summary>
        public void CheckKey(AdgKeyTable keyTable)
        {
            EnsureOpen();
            List<CursorFetchParameter> parms;
            // A separate cursor without locks is used and disposed at once, so the main cursor
            // keeps its position. The null row means the fetch only tests whether a record exists.
            using (SqlCursorManager keyCursor = GetKeyCursor(GenericReadMode.Equal, LockRequest.NoLock, keyTable, out parms))
                if (!keyCursor.FetchRow(FetchType.Next, (DataRow)null))
                    throw new dgException(dgErrorNumber.dgEaNOTFND);
        }

        #endregion

        #region Writing

        private void Insert(object[] values)
        {
            EnsureOpen();
            // Cancellation is checked before the write, and the format state switches to its write
            // context first.
            Connection.Canceler.ThrowIfCancellationRequested();
            m_formatState.SetContextForWrite();
            CursorManager.Insert(values);
        }

        public void AddRecord(AdgDataSet ds)
        {
            Insert(ds.ActiveRow.ItemArray);
        }

        /// <summary>
        /// The application indicators are ignored.
        /// </summary>
        public void AddRecord(AdgDataSet ds, char[] appIndicators)
        {
            AddRecord(ds);
        }

        /// <summary>
        /// Takes the record from the fmt0 element the reader stands on (attributes f0, f1, ...);
        /// a missing attribute leaves the field's default value.
        /// </summary>
        public void AddRecord(XmlReader xr, AdgDataSet ds)
        {
            AdgDataSet dataSet = ds ?? OpenDataSet;
            // The row is always prepared for format 0, whatever format is current.
            DataRow row = dataSet.PrepareRow(0);
            object[] values = row.ItemArray;
            int i = 0;
            foreach (ISqlColumnData column in ColumnConverters.FromTable(ColumnAttributes.Format, row.Table, values))
            {
                // The positional attribute f<i> is tried first, then an attribute named after the
                // column.
                string text = xr.GetAttribute("f" + i.ToString(CultureInfo.InvariantCulture))
                              ?? xr.GetAttribute(column.ColumnName);
                if (text != null)
                    column.FromXmlString(text);
                i++;
            }
            Insert(values);
        }

        public void ChangeCurrent(AdgDataSet ds)
        {
            EnsureOpen();
            // Update and Delete act on the row the main cursor currently stands on.
            CursorManager.Update(ds.ActiveRow);
        }

        public void DeleteCurrent()
        {
            EnsureOpen();
            CursorManager.Delete();
        }

        public void DeleteKey(AdgKeyTable keyTable)
        {
            EnsureOpen();
            List<CursorFetchParameter> parms;
            // The key gets its own write-locked cursor, and only the first matching row fetched is
            // deleted; the main cursor is left where it was.
            using (SqlCursorManager keyCursor = GetKeyCursor(GenericReadMode.Equal, LockRequest.Write, keyTable, out parms))
            {
                if (!keyCursor.FetchRow(FetchType.Next, (DataRow)null))
                    throw new dgException(dgErrorNumber.dgEaNOTFND);
                keyCursor.Delete();
            }
        }

        private int ExecStatement(string statement, IEnumerable<CursorFetchParameter> parms)
        {
            // Statements run on the record session; a null parameter list leaves GeneralParameters
            // null.
            var cmd = new SingleDatabaseCommand(SqlSession, null, statement, CommandBehavior.Default)
            {
                GeneralParameters = parms?.Select(p => p.Param).ToArray()
            };
            return cmd.ExecNonQuery(Connection.Canceler);
        }

        public void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
        {
            EnsureOpen();
            var parms = new List<CursorFetchParameter>();
            // A fresh parameter list keeps m_keyParms untouched. Range mode First and false for
            // the third argument are passed because a delete needs no reading direction.
            var statement = QueryGen.GetRangeQuery(new StringBuilder("delete from "), RangeMode.First, false,
                firstKey, rangeFirst, lastKey, rangeLast, parms);
            ExecStatement(statement.ToString(), parms);
        }

        public void DeleteAllRecords()
        {
            EnsureOpen();
            ExecStatement(QueryGen.GetSelectSomethingFrom("delete from").ToString(), null);
        }

        /// <summary>
        /// A scroll lock is held on the row the cursor stands on until the cursor moves or closes;
        /// refetching the row without update concurrency releases it and keeps the position.
        /// </summary>
        public void ReleaseCurrent()
        {
            EnsureOpen();
            // A refresh is made only when the cursor locks records and holds a fetched row;
            // otherwise the call does nothing.
            if (CursorManager.IsLockingRecords && CursorManager.HasFetchBuffer)
                CursorManager.FetchRow(FetchType.Refresh | FetchType.SkipUpdateConcurrency, rdr => true);
        }

        /// <summary>
        /// Accepted and ignored for any member name and attributes.
        /// </summary>
        public void ForceEOD(string memberName, FileOpenAttr openAttr)
        {
        }

        #endregion

        #region Record numbers and print attributes (not supported)

        public void ChangeRRN(AdgDataSet ds, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void DeleteRRN(int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReleaseRRN(LockRequest lr, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ReuseRRN(AdgDataSet ds, int RRN) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ResetDevAttr(PrintDevAttr attr) { throw new dgException(dgErrorNumber.dgENOTIMPL); }
        public void ResetPrintAttr(string memberName, FileOpenAttr openAttr) { throw new dgException(dgErrorNumber.dgENOTIMPL); }

        public int RRN
        {
            // Always 0.
            get { return 0; }
        }

        #endregion

        #region File properties

        public string LibraryName
        {
            // After Dispose the member is null, so this and the two names below return null.
            get { return m_memberObj?.DatabaseName.SsToDgName(); }
        }

        public string FileName
        {
            get { return m_memberObj?.FileName; }
        }

        public string MemberName
        {
            get { return m_memberObj?.MemberName; }
        }

        public uint FileLength
        {
            // Always 0.
            get { return 0; }
        }

        public int RecordCount
        {
            get
            {
                EnsureOpen();
                // The count is run on the server on every access, on the record session, and read
                // as a 32-bit integer.
                var cmd = new SingleDatabaseCommand(SqlSession, null, QueryGen.GetSelectSomethingFrom("select count(*) from").ToString());
                return cmd.ExecFunction(Connection.Canceler, rdr =>
                {
                    rdr.Read();
                    return rdr.GetInt32(0);
                });
            }
        }

        public int CurrentFormatIndex
        {
            get { return m_formatState.CurrentFormatIndex; }
        }

        public int FormatRequested
        {
            get { return m_formatState.FormatRequested; }
        }

        public int FormatToUse
        {
            get { return m_formatState.FormatToUse; }
        }

        public string GetFormatName(int iFormat)
        {
            // The index is not range-checked here.
            return CurrentFileAttr.FormatAttrs[iFormat].Name;
        }

        public void ResetFormat()
        {
            m_formatState.ResetFormat();
        }

        public void SetFormat(string Format)
        {
            FormatAttr[] formats = CurrentFileAttr.FormatAttrs;
            for (int i = 0; i < formats.Length; i++)
                if (string.Equals(formats[i].Name, Format, StringComparison.OrdinalIgnoreCase))
                {
                    m_formatState.SetFormat(i);
                    return;
                }
            throw new dgException(dgErrorNumber.dgEaBADFRMT);
        }

        /// <summary>
        /// Created empty in the constructor; nothing in this class adds to it.
        /// </summary>
        public Hashtable ExtendedResults { get; }

        #endregion
    }
}
