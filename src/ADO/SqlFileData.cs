/*
 * Opens a SQL-backed file member for record access and reads its rows in sequence or by key
 * through cursor managers. Both public Open overloads lead into the private Open; the query
 * overload may first apply new keys to the first format and learn whether the file is resorted.
 * The private Open checks requested format IDs, builds the member object, picks a default record
 * lock and a buffering or plain cursor manager, creates the query generator, then seeks to the
 * first record. Reads need that cursor manager, so Open must come first.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

using CYRIVO.DataGate.Providers;
using System;
using System.IO;

namespace CYRIVO.DataGate.ADO {

    internal partial class SqlFileData : SqlFileDataCommon {

        public SqlFileData(AdgDataSet ds) : base(ds) {}

        protected override void Dispose(bool bIsDisposing) {
            // We don't touch managed objects here
            base.Dispose(bIsDisposing);
        }

        // open query
        public override void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr, 
            string queryFile, string query, string[] queryKeys, KeyUsages[] queryKeyUsages, AdgDataSet ds) {
            FormatAttr format = (fileAttr as SqlFileObject).FileAttr.FormatAttrs[0];
            bool fileResorted = false;
            if (queryKeys != null) {
                // SetNewKeys reports through fileResorted whether the keys resort the file; that
                // flag later steers the cursor type and query generation.
                format.SetNewKeys(queryKeys, queryKeyUsages, out fileResorted);
            }
            Open(filePath, memberName, mode, openAttr, fileAttr, query, fileResorted, format);
            // OpenDataSet is only recorded after the inner Open returns; if Open throws, it stays
            // unchanged.
            OpenDataSet = ds;
        }

        // open file
        public override void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileObj) {
            // A plain file open has no user query and no resort, and a null format makes the inner
            // Open fall back to the file's first format.
            Open(filePath, memberName, mode, openAttr, fileObj, null, false, null);
        }

        /// <summary>The primary Open method.</summary>
        private void Open(
            string filePath, 
            string memberName, 
            AccessMode accessMode, 
            FileOpenAttr openAttr, 
            IFileObject fileObj, 
            string userQuery, 
            bool fileIsResorted, 
            FormatAttr format) {

            // Auto applies unless the open attributes carry an explicit FileLocks value.
            FileLocks fileLocks = FileLocks.Auto;
            if (openAttr.Contains("FileLocks")) {
                fileLocks = (FileLocks)openAttr.FileLocks;
            }

            if (filePath == null) {
                // Only the last path part of the file object's text is kept, e.g. "lib/orders"
                // gives "orders".
                filePath = Path.GetFileName(fileObj.ToString());
            }

            m_fileObj = fileObj as SqlFileObject;

            this.Connection.Canceler.ThrowIfCancellationRequested();

            if (openAttr.FormatIDs != null && openAttr.FormatIDs.Length > 0) {
                byte[] fileFormatID = m_fileObj.FileAttr.FormatAttrs[0].FormatID;
                // Passes only when exactly one ID is given and it matches the file's first format
                // ID byte for byte; two IDs throw even if the first matches.
                if (!openAttr.FormatIDs[0].SequenceEqual(fileFormatID) || openAttr.FormatIDs.Length > 1) {
                    throw new dgException(dgErrorNumber.dgEaBADFRMTID);
                }
            }

            FileAttr          fileAttr = m_fileObj.FileAttr;
            string            memberAddress = filePath + "/" + memberName;
            SqlMemberMode     memberMode = m_fileObj.MemberMode;
            m_memberObj = new SqlMember(m_fileObj.Connection, memberAddress, memberMode, null);
            m_defaultRecordLockMeaning = LockRequest.NoLock;
            // Under Auto locking, opening for Change or Delete makes reads lock for write by
            // default: Input|Change gives Write, Input alone gives NoLock.
            if (fileLocks == FileLocks.Auto && (accessMode & (AccessMode.Change | AccessMode.Delete)) != 0) {
                m_defaultRecordLockMeaning = LockRequest.Write;
            }

            ServerCursors cursor = SqlCursorManager.ResolveDgCursor(openAttr, m_fileObj.AdgSubType, fileIsResorted);

            // buffering cannot be used with explicit update ops
            SqlCursorManager cursorManager;
            // Since && binds tighter than ||, Output mode alone selects buffering; otherwise a
            // BlockingFactor key with a nonzero value is needed.
            if (((accessMode & AccessMode.Output) != 0) || (openAttr.ContainsKey("BlockingFactor")) && openAttr.BlockingFactor != 0) {
                cursorManager = new SqlCursorBufferingManager(this, cursor, openAttr.BlockingFactor, accessMode, m_defaultRecordLockMeaning);
            }
            else {
                cursorManager = new SqlCursorManager(this, cursor, accessMode, m_defaultRecordLockMeaning);
            }

            if (format == null) format = fileAttr.FormatAttrs[0];

            m_accessMode = accessMode;
            QueryGen = new SqlQueryGenerator(this, cursorManager.CursorType, cursorManager.IsReadOnly, userQuery, fileIsResorted);
            m_formatState = new FormatState(0);

            // The manager is in place before the initial seek below.
            CursorManager = cursorManager;

            // Arrival-order files start at the first record by record number; keyed files start at
            // the first key.
            if (IsArrivalMode) {
                SeekRRN(SeekMode.First, 0);
            }
            else {
                SeekKey(SeekMode.First, null);
            }
        }

        protected override void ReadSequentialCommon(DataRow row, GenericReadMode mode, ref bool bIsEOF)
        {
            this.Connection.Canceler.ThrowIfCancellationRequested();

            // Without a cursor manager holding a fetch buffer there is no current position, so
            // reads fail with dgEaNOCURR.
            if (CursorManager == null || !CursorManager.HasFetchBuffer) {
                throw new dgException(dgErrorNumber.dgEaNOCURR);
            }

            FetchType fetchType;
            switch (mode) {
            case GenericReadMode.Current:
                fetchType = FetchType.Refresh;
                break;
            case GenericReadMode.First:
                fetchType = FetchType.First;
                break;
            case GenericReadMode.Last:
                fetchType = FetchType.Last;
                break;
            case GenericReadMode.Next:
                fetchType = FetchType.Next;
                break;
            case GenericReadMode.Previous:
                // Previous maps to PrevNoAdjust rather than to a plain previous fetch.
                fetchType = FetchType.PrevNoAdjust;
                break;

            default:
                throw new ArgumentException(Strings.SqlFileData_ReadSeqInvMode, "mode");
            }

            // FetchRow returns false when no row comes back, which the caller sees as EOF.
            bIsEOF = !CursorManager.FetchRow(fetchType, row);
        }

        protected override SqlCursorManager GetKeyCursor(
            GenericReadMode readMode,
            LockRequest lr, // This can be NoLock, or reflect array file ops -- as follows:
                            //    For ARRAY files a lock implies that the op was an A@CHG, A@DEL or A@READU
                            //    That means that the differences in OCL and MBLR ops can only happen
                            //    1) On a key op with a lock
                            //    2) On a sequential ADD or CHG
            AdgKeyTable keyTable,
            out List<CursorFetchParameter> parms
            )
        {
            // The key cursor is a new manager made by Imitate with the given lock; the file's own
            // CursorManager is not repositioned.
            SqlCursorManager newCursor = CursorManager.Imitate(lr);
            parms = new List<CursorFetchParameter>(keyTable.KeyPartCount);

            // GetKeyQuery fills parms with the key-part values, sized ahead by KeyPartCount, and
            // these are passed with the query when the cursor opens.
            string query = QueryGen.GetKeyQuery("Select * from ", parms, readMode, keyTable, true, out _);

            newCursor.Open(query, lr, parms);
            return newCursor;
        }

    }
}
