/*
 * Wraps server-side cursor commands in a per-file manager that opens, reopens, fetches, updates,
 * inserts, deletes and closes rows for one SqlFileDataCommon. Each operation formats a batch from
 * a SqlScript template, runs it through SingleCommand and checks the returned result set. A
 * two-column error row is turned into a dgException by ThrowIfErrorResult. The constructor fixes
 * cursor type, scroll option and requested concurrency; Open stores the prepared-query and cursor
 * handles that ReOpen, FetchRow, Update, Insert, Delete and Close then use, so Open must succeed
 * before those calls. Insert and Update share a parameter-name mapping that is built once and
 * cached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel; // For TypeDescriptor.
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Providers;
using Culture = CYRIVO.DataGate.ADO.SqlScript;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// Holds at most one open server cursor at a time. m_cursorHandle and m_prepHandle are both set
    /// by Open and both cleared by Close. The type, scroll and requested concurrency chosen in the
    /// constructor stay fixed for the object's life.
    /// </summary>
    internal class SqlCursorManager : ConnectionHandler, ISqlDatabaseObject
    {
        /// <summary>The server cursor handle, if a cursor is open.</summary>
        protected int? m_cursorHandle;

        /// <summary>
        /// <para>The prepared SQL query handle, if there was an open query and
        /// one or more result sets.</para>
        /// </summary>
        private int? m_prepHandle;

        /// <summary>
        /// Access flags given at construction; the constructor reads them for the read-only and
        /// lock decisions, and Imitate passes them to the copy.
        /// </summary>
        protected readonly AccessMode m_accessMode;

        private static Dictionary<int, dgErrorNumber> m_deleteErrors;

        /// <summary>
        /// Maps server error codes from a delete to library error numbers, and is built lazily on
        /// first use. Code 16931 becomes dgEaNOCURR; any other code falls through to the generic
        /// server error in ThrowIfErrorResult.
        /// </summary>
        private static IDictionary<int, dgErrorNumber> DeleteErrors
        {
            get
            {
                if (m_deleteErrors == null)
                {
                    m_deleteErrors = new Dictionary<int, dgErrorNumber>()
                    {
                        {
                            16931,
                            dgErrorNumber.dgEaNOCURR
                        }
                    };
                }

                return m_deleteErrors;
            }
        }

        /// <summary>
        /// Maps the library cursor type to the scroll option sent on open. None, Default, Dynamic
        /// and any unlisted value all give Dynamic, so only Static, FastForwardOnly and Keyset pick
        /// other options.
        /// </summary>
        private static ScrollOption ResolveScrollOption(ServerCursors cursorType)
        {
            switch (cursorType)
            {
                default:
                case ServerCursors.Default:
                case ServerCursors.None:
                case ServerCursors.Dynamic:
                    return ScrollOption.Dynamic;
                case ServerCursors.Static:
                    return ScrollOption.Static;
                case ServerCursors.FastForwardOnly:
                    return ScrollOption.FastForward;
                case ServerCursors.Keyset:
                    return ScrollOption.KeySet;
            }
        }

        /// <summary>
        /// Chooses the cursor type for a file. An explicit ServerCursor attribute is kept, except
        /// that a join asking for Dynamic or Keyset throws dgEaINVJOINCURSOR. With no attribute, or
        /// Default, joins and resorted files get Static and all others Dynamic. For example, a
        /// plain table with no attribute resolves to Dynamic, while the same table resorted
        /// resolves to Static.
        /// </summary>
        internal static ServerCursors ResolveDgCursor(FileOpenAttr openAttr, AdgSubTypes fType, bool bIsFileResorted)
        {
            ServerCursors cursors = ServerCursors.Default;
            if ( openAttr.ContainsKey( "ServerCursor" ) )
            {
                cursors = openAttr.ServerCursor;
                if ( fType == AdgSubTypes.Join )
                {
                    if ( cursors == ServerCursors.Dynamic || cursors == ServerCursors.Keyset )
                    {
                        throw new dgException( dgErrorNumber.dgEaINVJOINCURSOR );
                    }
                }
            }
            if ( cursors == ServerCursors.Default )
            {
                if ( fType == AdgSubTypes.Join || bIsFileResorted )
                {
                    cursors = ServerCursors.Static;
                }
                else
                {
                    cursors = ServerCursors.Dynamic;
                }
            }
            return cursors;
        }

        private static IDictionary<int, string> s_quoteEscapes;
        /// <summary>
        /// Caches the quote run that replaces each single quote at a given embedding level. Level n
        /// uses 2^n quotes, so levels 1, 2 and 3 give 2, 4 and 8 quotes; AppendQuoteEscape adds
        /// further levels on demand.
        /// </summary>
        private static IDictionary<int, string> QuoteEscapes
        {
            get
            {
                if (s_quoteEscapes == null)
                {
                    // For how the escape sequences are output relative to parent context, see AppendQuoteEscape( StringBuilder,string )
                    s_quoteEscapes = new Dictionary<int,string>
                    {
                        {1, "''"}, 
                        {2, "''''"},
                        {3, "''''''''"}
                    };
                }
                return s_quoteEscapes;
            }
        }

        /// <summary>
        /// Appends content with every single quote replaced by the run for embeddingLvl; text
        /// without quotes is appended unchanged. A level not yet cached must lie in 0 to 8, or
        /// ArgumentOutOfRangeException is thrown, and is then computed and stored in the shared
        /// cache. Example: O'Brien becomes O''Brien at level 1 and O''''Brien at level 2.
        /// </summary>
        private static void AppendQuoteEscape(StringBuilder sb, string content, int embeddingLvl = 1)
        {
            int nextQuote = ClrStringHelpers.IndexOfOrdinal(content, '\'');
            int lastQuote;
            if (nextQuote != -1)
            {
                string escSeq;
                if (!QuoteEscapes.TryGetValue(embeddingLvl, out escSeq))
                {
                    if (embeddingLvl < 0 || embeddingLvl > 8) throw new ArgumentOutOfRangeException("embeddingLvl");
                    escSeq = new string('\'', (int)(Math.Pow(2, embeddingLvl)));
                    QuoteEscapes[embeddingLvl] = escSeq;
                }
                // Each pass copies the text before the quote, writes the escape run, then drops
                // everything up to and including that quote. Because lastQuote is reset to -1, the
                // loop runs until no quote remains, and the final Append copies the rest.
                do
                {
                    sb.Append(content.Substring(0, nextQuote));
                    sb.Append(escSeq);
                    content = content.Substring(nextQuote+1, content.Length-(nextQuote+1));
                    lastQuote = -1;
                    nextQuote = ClrStringHelpers.IndexOfOrdinal(content, '\'');
                } while (lastQuote != nextQuote);
            }
            sb.Append(content);
        }

        /// <summary>
        /// Returns the level-escaped copy of content; Open uses the default level 1 to embed the
        /// select statement inside the formatted cursor-open batch.
        /// </summary>
        private static string QuoteEscape(string content, int embeddingLvl = 1)
        {
            StringBuilder b = new StringBuilder();
            AppendQuoteEscape(b, content, embeddingLvl);
            return b.ToString();
        }

        /// <summary>
        /// Pairs a column's position in the update format with its name, so a parameter name can be
        /// traced back to the column it was assigned to.
        /// </summary>
        private struct ColIndexAndName
        {
            public int Index;
            public string Name;

            public ColIndexAndName( int colIndex, string colName )
            {
                Index = colIndex;
                Name = colName;
            }
        }

        /// <summary>
        /// One column of the update value list and the parameter name that carries its value.
        /// </summary>
        private struct ExprColAndParm
        {
            public string Column;
            public string Parm;

            public ExprColAndParm(string col, string parm)
            {
                Column = col;
                Parm = parm;
            }
        }

        /// <summary>
        /// Cached result of GetUpdateSubQuery: the column format, the ordered parameter names, the
        /// row indexes left out of the values, and the text of the assignment list.
        /// </summary>
        private struct UpdateColQuery
        {
            public SqlColFormat UpdateFormat;
            public IEnumerable<string> ParameterNames;
            public ISet<int> InputOnlyColumnIndexes;
            public string UpdateSubquery;
        }        

        /// <summary>
        /// Throws a <see cref="dgException"/> if the current row of <paramref name="rdr"/> is a server error result.
        /// </summary>
        public static void ThrowIfErrorResult(SqlDataReader rdr, string source, IDictionary<int, dgErrorNumber> errors = null)
        {
            // Recognises an error row only by shape: exactly two fields with these names, the
            // first convertible to int and the second to string. Any other row returns normally,
            // so callers decide what a non-error row means.
            if (rdr.FieldCount == 2 && rdr.GetName(0) == "__CYRIVO__Fetch__ErrCode" && rdr.GetName(1) == "__CYRIVO__Fetch__ErrMsg"
                && TypeDescriptor.GetConverter(rdr.GetFieldType(0)).CanConvertTo(typeof(int))
                && TypeDescriptor.GetConverter(rdr.GetFieldType(1)).CanConvertTo(typeof(string)))
            {
                int code = rdr.GetSqlInt32(0).Value;
                string msg = rdr.GetSqlString(1).Value;
                dgErrorNumber errNo;
                // A code listed in errors becomes its mapped library error, with the server text
                // kept as the inner exception; code 16931 on delete, for example, gives dgEaNOCURR
                // with message "(16931) ...". Unmapped codes become dgESQLSERVER carrying the
                // code, the message and the source.
                if (errors != null && errors.TryGetValue(code, out errNo))
                {
                    throw new dgException(errNo, new DataException(string.Format("({0}) {1}", code, msg)));
                }
                throw new dgException(dgErrorNumber.dgESQLSERVER, code, dgErrorClass.dgEC_SqlServer, msg, source);
            }
        }

        /// <summary>
        /// Returns false when the fetch produced no rows or the status column after the visible
        /// fields is not 1. With a null row it only reports success; otherwise every converter
        /// built for the row's table copies its column from the reader into the row by name.
        /// </summary>
        private static Boolean ReadFetchedRow(SqlColFormat format, SqlDataReader rdr, DataRow row)
        {
            if (!VerifyRowFetchSuccess(rdr))
            {
                return false;
            }
            if (row != null)
            {
                var converters = ColumnConverters.FromTable(format, row.Table, null);
                foreach (var conv in converters)
                {
                    row[conv.ColumnName] = conv.Reader(rdr);
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the parameter declaration list for a parameterised cursor as comma-separated
        /// "name type" pairs. User-defined types use UdtTypeName, table-valued ones use TypeName,
        /// and all others use the column spec of the matching column attribute. Null or empty input
        /// gives an empty string, which Open treats as not parameterised.
        /// </summary>
        private static string GetParamDefs(IEnumerable<CursorFetchParameter> parms)
        {
            if (parms == null || !parms.Any())
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var p in parms)
            {
                // The separator goes before every item except the one that is the same object as
                // the first.
                if (p != parms.First()) sb.Append( ", " );
                sb.Append( p.Param.ParameterName );
                sb.Append(' ');
                switch (p.Param.SqlDbType)
                {
                    case SqlDbType.Udt:
                        sb.Append(p.Param.UdtTypeName);
                        break;
                    case SqlDbType.Structured:
                        sb.Append(p.Param.TypeName);
                        break;
                    default:
                        sb.Append(p.ColAttr.SqlColSpec);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string GetParamList(IEnumerable<CursorFetchParameter> parms)
        {
            if (parms == null || !parms.Any())
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var p in parms)
            {
                sb.Append( ", " );
                sb.Append( p.Param.ParameterName );
            }
            return sb.ToString();
        }

        /// <summary>
        /// A fetch succeeded only if the reader has rows and the current row's status column
        /// reports success; the reader must already be positioned on a row.
        /// </summary>
        public static Boolean VerifyRowFetchSuccess(SqlDataReader rdr)
        {
            if (!rdr.HasRows)
                return false;
            return IsValidCurrentRow(rdr);
        }

        /// <summary>Checks the status column that follows the visible fields of the current row.</summary>
        public static Boolean IsValidCurrentRow(SqlDataReader rdr)
        {
            // The status sits at index VisibleFieldCount, one past the last visible column, so row
            // data occupies columns 0 to VisibleFieldCount-1.
            if (rdr.GetSqlInt32(rdr.VisibleFieldCount).Value != 1 /* success */ )
                return false;
            return true;
        }

        /// <summary>
        /// Starts with no handles and no cached update query; nothing is sent to the server until
        /// Open.
        /// </summary>
        public SqlCursorManager(SqlFileDataCommon file, ServerCursors cursorType, AccessMode accessMode, LockRequest lr)
        {
            m_prepHandle = default(int?);
            m_closeReason = default(SqlCursorCloseReason?);
            m_cursorHandle = default(int?);
            m_accessMode = accessMode;
            m_updateQuery = default(UpdateColQuery?);
            
            this.FileData = file;
            CursorType = cursorType;
            // Static, None and FastForwardOnly cursors are read-only, as is any access mode
            // without Output.
            IsReadOnly = CursorType == ServerCursors.Static || CursorType == ServerCursors.None || CursorType == ServerCursors.FastForwardOnly || (accessMode & AccessMode.Output) == 0;
            Scroll = ResolveScrollOption(CursorType);
            InitialConcurrency = ConcurrencyControl.Optimistic;
            // Concurrency is chosen in order. Read-only or NoLock gives ReadOnly and stops;
            // otherwise Change or Delete access gives ScrollLocks, and anything else stays
            // Optimistic. For example, a Dynamic cursor with Output and Change access and a
            // locking request gets ScrollLocks, so IsUpdate is true.
            if (IsReadOnly || lr == LockRequest.NoLock)
            {
                InitialConcurrency = ConcurrencyControl.ReadOnly;
                return;
            }
            if ((accessMode & (AccessMode.Change | AccessMode.Delete)) != 0)
            {
                InitialConcurrency = ConcurrencyControl.ScrollLocks;
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool isDisposing)
        {
            // An explicit dispose closes any open cursor on the server. The finalizer path sends
            // no commands; it only asserts that nothing is left open.
            if (isDisposing)
                Close(SqlCursorCloseReason.Normal);
            else
                Debug.Assert(!HasFetchBuffer);
            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Connection and session are read from the owning file data rather than held here.
        /// </summary>
        public override AdgConnection Connection { get { return FileData.Connection; } }
        public virtual SqlConnection SqlSession { get { return FileData.SqlSession; } }

        public SqlFileDataCommon FileData { get; }
        public SqlColFile FileColumns { get { return FileData.ColumnAttributes; } }

        public ServerCursors CursorType { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// True when the requested concurrency includes the ScrollLocks bits, which the constructor
        /// sets only for writable cursors opened with Change or Delete access and a locking
        /// request.
        /// </summary>
        public bool IsUpdate { get { return (InitialConcurrency & ConcurrencyControl.ScrollLocks) == ConcurrencyControl.ScrollLocks; } }
        public string DatabaseName { get { return FileData.DatabaseName; } }
        public string OwnerName { get { return FileData.OwnerName; } }
        public string ObjectName { get { return FileData.ObjectName; } }

        /// <summary>Indicates whether this cursor context holds both a cursor handle
        /// and a prepared query handle, thus whether the cursor has to be closed.</summary>
        public bool HasFetchBuffer => m_cursorHandle.HasValue && m_prepHandle.HasValue;

        /// <summary>
        /// Why the last Close happened. It is set on every Close, even when no cursor was open, and
        /// read by the two pending-completion properties below.
        /// </summary>
        private SqlCursorCloseReason? m_closeReason;

        public bool HasPendingSeekRecordCompletion => m_closeReason == SqlCursorCloseReason.ForSeekRecord;

        public bool HasPendingSeekRangeCompletion => m_closeReason == SqlCursorCloseReason.ForSeekRange;

        public ScrollOption Scroll { get; }

        /// <summary>
        /// The cursor concurrency requested when this cursor manager was created.
        /// </summary>
        private ConcurrencyControl InitialConcurrency { get; }

        /// <summary>
        /// Indicates the actual cursor concurrency, which may differ from
        /// <see cref="InitialConcurrency"/> if no lock was requested on open.
        /// </summary>
        private ConcurrencyControl ActualConcurrency
        {
            get;
            set;
        }

        /// <summary>Indicates the open cursor holds record locks.</summary>
        internal bool IsLockingRecords { get { return ActualConcurrency == ConcurrencyControl.ScrollLocks; } }

        /// <summary>
        /// Opens a server cursor for selectStmt and stores both handles; calling Open again without
        /// Close throws InvalidOperationException.
        /// </summary>
        public virtual void Open(string selectStmt, LockRequest lr, IEnumerable<CursorFetchParameter> parms = null)
        {
            if (m_cursorHandle.HasValue)
            {
                throw new InvalidOperationException(CYRIVO.DataGate.Client.Properties.Strings.SqlCursor_CursorAlreadyOpen);
            }

            // Actual concurrency is reset from the requested one on every open. A NoLock request
            // downgrades it to ReadOnly and removes the exact ROWLOCK, UPDLOCK hint text from the
            // statement.
            ActualConcurrency = InitialConcurrency;
            if (lr == LockRequest.NoLock)
            {
                ActualConcurrency = ConcurrencyControl.ReadOnly;
                selectStmt = selectStmt.Replace("with (ROWLOCK, UPDLOCK) ", "");
            }
            var cursorScroll = Scroll;
            string paramDefs = GetParamDefs(parms);
            string paramList = GetParamList(parms);
            // Any parameter declarations mark the statement as parameterised by adding
            // ParameterizedStmt to the scroll option.
            if (!string.IsNullOrEmpty(paramDefs)) cursorScroll |= ScrollOption.ParameterizedStmt;
            // Start the cursoring procedure
            string query = string.Format(Culture.Culture, Culture.CursorOpen, (int) cursorScroll, (int) ActualConcurrency, QuoteEscape(selectStmt), paramDefs, paramList);

            // The parameters are bound to the command itself, so the names in the declaration and
            // argument lists resolve on the server.
            new SingleCommand<SqlCursorManager>( this, false, query, CommandBehavior.Default, CommandType.Text, null )
            {
                GeneralParameters = parms == null ? null : parms.Select( p => p.Param ).ToArray()
            }.Exec(rdr =>
            {
                // Expected shape: a first result set with no rows, then a second whose first row
                // holds the prepared-query handle in column 0 and the cursor handle in column 1. A
                // row in the first set means an error; if it is not a recognised error row it is
                // still reported, as a DataException.
                if (rdr.FieldCount < 1)
                {
                    throw new DataException("No result sets.");
                }
                if (rdr.Read())
                {
                    ThrowIfErrorResult(rdr, "SqlCursorManager.Open");
                    throw new DataException("Unrecognized error result set.");
                }
                if (!rdr.NextResult() || !rdr.Read())
                {
                    throw new DataException("Missing second result set.");
                }
                m_prepHandle = rdr.GetInt32(0);
                m_cursorHandle = rdr.GetInt32(1);
            });
        }

        /// <summary>
        /// Reopens the cursor on the already prepared query, with the given parameters.
        /// </summary>
        /// <exception cref="System.Data.SqlClient.SqlException"></exception>
        /// <exception cref="dgException"></exception>
        public virtual void ReOpen(List<CursorFetchParameter> parms = null)
        {
            // ReOpen needs a previous successful Open; it reuses the prepared query and replaces
            // only the cursor handle.
            if (!HasFetchBuffer)
                throw new InvalidOperationException("Cursor not open/prepared.");
            int cursorRef = m_cursorHandle.Value;
            // Cleared before the call. The batch closes the old cursor first, so if the reopen
            // fails, the prepared handle is released here.
            m_cursorHandle = null;

            string paramList = GetParamList(parms);
            // Uses Scroll and ActualConcurrency as set by the last Open, plus the old cursor
            // handle and the prepared handle.
            string query = string.Format(Culture.Culture, Culture.CursorReopen, (int)Scroll, (int)ActualConcurrency, cursorRef, m_prepHandle, paramList);

            try
            {
            new SingleCommand<SqlCursorManager>(this, false, query, CommandBehavior.Default, CommandType.Text, null)
            {
                GeneralParameters = parms == null ? null : parms.Select(p => p.Param).ToArray()
            }.Exec(rdr =>
            {
                // Same shape as Open: an empty first result set, then a row whose column 0 is the
                // new cursor handle.
                if (rdr.FieldCount < 1)
                {
                    throw new DataException("No result sets.");
                }
                if (rdr.Read())
                {
                    ThrowIfErrorResult(rdr, "SqlCursorManager.ReOpen");
                    throw new DataException("Unrecognized error result set.");
                }
                if (!rdr.NextResult() || !rdr.Read())
                {
                    throw new DataException("Missing third result set.");
                }
                m_cursorHandle = rdr.GetInt32(0);
            });
            }
            catch
            {
                // The prepared query is released only when no new cursor handle was stored.
                // Afterwards both handles are null, so HasFetchBuffer is false and Close sends
                // nothing.
                if (!m_cursorHandle.HasValue && m_prepHandle.HasValue)
                {
                    var prepHandle = new SqlParameter("@prepHandle", m_prepHandle.Value);
                    // The handle is cleared before the unprepare call, so it is not released again
                    // even if that call fails.
                    m_prepHandle = null;
                    try
                    {
                        new SingleCommand<SqlCursorManager>(this, false, "EXEC sp_cursorunprepare @prepHandle;", CommandBehavior.Default, CommandType.Text, null)
                        {
                            GeneralParameters = new[] { prepHandle }
                        }.ExecNonQuery();
                    }
                    catch (Exception)
                    {
                        // The reopen's own error is the one reported.
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Records closeReason first, then returns at once unless both the cursor and prepared
        /// handles are held. Both handles are cleared before the server call, so if that call
        /// throws, the manager still counts as closed and a later Close or Dispose sends nothing.
        /// </summary>
        public virtual void Close(SqlCursorCloseReason closeReason = SqlCursorCloseReason.Normal)
        {
            m_closeReason = closeReason;
            if (!HasFetchBuffer)
                return;
            int cursorHandle = m_cursorHandle.Value;
            int prepHandle = m_prepHandle.Value;
            m_cursorHandle = m_prepHandle = null;

            string query = string.Format(Culture.Culture, Culture.CursorClose, cursorHandle, prepHandle);

            var cmd = new SingleCommand<SqlCursorManager>(this, false, query, CommandBehavior.SingleResult, CommandType.Text, null);
            cmd.Exec( rdr =>
            {
                // An empty result means the close worked. A row is either a server error row,
                // thrown by ThrowIfErrorResult, or unexpected data, thrown as DataException.
                if (!rdr.HasRows)
                    return;
                rdr.Read();
                ThrowIfErrorResult(rdr, "SqlCursrMgr.Close");
                throw new DataException( "Non-error result set has more than 0 rows." );
            });
        }

        /// <summary>Deletes the current row in the cursor</summary>
        /// <exception cref="System.Data.DataException">The server didn't report any errors but the delete did not complete.</exception>
        public void Delete()
        {
            // Runs the cursor delete for the current row with no value list. Column 0 of the
            // single result row must be 0, and error rows are mapped through DeleteErrors, so code
            // 16931 surfaces as dgEaNOCURR.
            string query = string.Format(Culture.Culture, Culture.CursorInsertUpdateDelete, m_cursorHandle, (int) CursorFunction.Delete, string.Empty);

            var cmd = new SingleCommand<SqlCursorManager>(this, false, query, CommandBehavior.SingleRow, CommandType.Text, null);
            cmd.Exec( rdr =>
            {
                if (rdr.FieldCount < 1 || !rdr.Read())
                    throw new DataException("Missing result set or data.");
                ThrowIfErrorResult(rdr, "SqlCursorManager.Delete", DeleteErrors);
                if (rdr.GetInt32(0) != 0)
                    throw new DataException("sp_cursor reported failure but no errors were detected.");
            });
        }

        private UpdateColQuery? m_updateQuery;

        /// <summary>
        /// Builds the update/insert cursor value subquery, and the parameter names used
        /// for ordered rows.
        /// </summary>
        private void GetUpdateSubQuery(out UpdateColQuery updateQueryContext)
        {
            // Gives each update column a generated parameter name pN that never equals any column
            // name in the format, compared case-insensitively, then builds the ",@Column=@pN"
            // assignment lines. The result is cached in m_updateQuery, so the column format is
            // read once per manager.
            if (m_updateQuery.HasValue)
            {
                updateQueryContext = m_updateQuery.Value;
                return;
            }

            var colNamesComparer = StringComparer.InvariantCultureIgnoreCase;
            var definedNamesPool = new HashSet<string>(colNamesComparer);
            SqlColFormat format;
            ISet<int> readonlyIndices;
            FileColumns.GetInsertOrUpdateFormat(out format, out readonlyIndices);
            ExprColAndParm[] cols = new ExprColAndParm[format.Columns.Length];
            Dictionary<string, ColIndexAndName> colIndexMappings = new Dictionary<string, ColIndexAndName>( cols.Length, colNamesComparer );
            {
                int n = 0;
                for (int i = 0; i < format.Columns.Length; i++)
                {
                    SqlColAttr updateCol = format.Columns[i];
                    definedNamesPool.Add(updateCol.ColumnName);
                    string tmpParamName;
                    ColIndexAndName hjackedIndexAndName;
                    // A later column whose name equals a pN already handed out takes that name
                    // back: the earlier column gets a fresh pN and the mapping is updated. Example
                    // with columns X then p0: X first gets p0; when p0 arrives, X moves to p1 and
                    // column p0 gets p2, giving @X=@p1 and @p0=@p2.
                    if (DictionaryExtensions.Remove(colIndexMappings, updateCol.ColumnName, out hjackedIndexAndName))
                    {
                        do
                        {
                            // n only grows, so no two generated names are ever the same.
                            tmpParamName = string.Format("p{0}", n++);
                        } while (definedNamesPool.Contains(tmpParamName));
                        cols[hjackedIndexAndName.Index] = new ExprColAndParm(hjackedIndexAndName.Name, tmpParamName);
                        colIndexMappings.Add(tmpParamName, hjackedIndexAndName);
                    }
                    do
                    {
                        tmpParamName = string.Format("p{0}", n++);
                    } while (definedNamesPool.Contains(tmpParamName));
                    cols[i] = new ExprColAndParm(updateCol.ColumnName,tmpParamName);
                    colIndexMappings.Add( tmpParamName, new ColIndexAndName( i, updateCol.ColumnName ) );
                }
            }
            var query = new StringBuilder();
            var paramNames = new string[cols.Length];
            for (int i = 0; i < cols.Length; ++i)
            {
                ExprColAndParm col = cols[i];

                // Parameter names are kept in column order, which is the order in which
                // GetRowValues pairs them with row values.
                paramNames[i] = "@" + col.Parm;
                if (i != 0)
                    query.AppendLine();
                // Each line starts with a comma, so the whole list can follow the preceding
                // arguments in the formatted insert, update or delete batch.
                query.Append( ",@" + col.Column + "=" + paramNames[i] );
            }
            m_updateQuery = new UpdateColQuery()
            {
                UpdateFormat = format,
                ParameterNames = paramNames,
                UpdateSubquery = query.ToString(),
                InputOnlyColumnIndexes = readonlyIndices
            };
            updateQueryContext = m_updateQuery.Value;
        }

        /// <summary>
        /// Builds one input parameter per update column from a full row. Values at the input-only
        /// indexes are skipped, and the remaining values are paired in order with the cached
        /// parameter names and column attributes. For example, a four-value row with input-only
        /// index 1 sends values 0, 2 and 3 for the three update columns. Returns the cached
        /// assignment list.
        /// </summary>
        private string GetRowValues(object[] row, out SqlParameter[] parameters)
        {
            UpdateColQuery updateQuery;
            GetUpdateSubQuery(out updateQuery);
            SqlColFormat format = updateQuery.UpdateFormat;
            IEnumerable<string> parameterNames = updateQuery.ParameterNames;
            ISet<int> readonlyIndices = updateQuery.InputOnlyColumnIndexes;
            
            parameters = new SqlParameter[format.Columns.Length];
            int i = 0;
            foreach (var valueParameterAndColDef in EnumerableExtensions.Zip(EnumerableExtensions.Zip(row.Where((_, ix) => !readonlyIndices.Contains(ix)), parameterNames), format.Columns))
            {
                var value = valueParameterAndColDef.Item1.Item1;
                var parmName = valueParameterAndColDef.Item1.Item2;
                var colAttr = valueParameterAndColDef.Item2;
                parameters[i++] = colAttr.ToInputParameter(parmName, value);
            }
            return updateQuery.UpdateSubquery;
        }

        /// <summary>Updates the current row in the cursor</summary>
        /// <exception cref="System.Data.SqlClient.SqlException"></exception>
        public void Update(DataRow row)
        {
            SqlParameter[] updateParameters;
            string updateRowValues = GetRowValues(row.ItemArray, out updateParameters);

            // Update and Insert use the same assignment list and parameters and differ only in the
            // cursor function code; both act through the open cursor handle.
            string query = string.Format(Culture.Culture, Culture.CursorInsertUpdateDelete, m_cursorHandle, (int) CursorFunction.Update, updateRowValues);

            InsertOrUpdate(query, updateParameters);
        }

        /// <summary>Inserts a row through the cursor</summary>
        /// <exception cref="System.Data.SqlClient.SqlException"></exception>
        public void Insert(object[] row)
        {
            SqlParameter[] parameters;
            string values = GetRowValues(row, out parameters);

            string query = string.Format(Culture.Culture, Culture.CursorInsertUpdateDelete, m_cursorHandle, (int) CursorFunction.Insert, values);
            InsertOrUpdate(query, parameters);
        }

        /// <summary>
        /// Expects one result row. An error row is thrown through ThrowIfErrorResult with no code
        /// map; otherwise column 0 must be 0, or a DataException reports the failure.
        /// </summary>
        private void InsertOrUpdate(string query, SqlParameter[] parameters)
        {
            var cmd = new SingleCommand<SqlCursorManager>(this, false, query, CommandBehavior.SingleRow, CommandType.Text, null){GeneralParameters = parameters};
            cmd.Exec(rdr =>
            {
                if (rdr.FieldCount < 1 || !rdr.Read())
                    throw new DataException("Missing result set or data.");
                ThrowIfErrorResult(rdr, "SqlCursorManager.InsertOrUpdate");
                if (rdr.GetInt32(0) != 0)
                    throw new DataException("sp_cursor reported failure but no errors were detected.");
            });
        }

        /// <summary>
        /// Wraps the call to sp_cursorfetch.
        /// </summary>
        /// <param name="mode">Type of fetch to execute
        /// <para>First, Last, Next, Prev, PrevNoAdjust, Refresh</para>
        /// </param>
        /// <returns><c>true</c> if the row was fetched; else, false.</returns>
        public virtual bool FetchRow(FetchType mode, DataRow row)
        {
            // Copies the fetched row into row using the file's column format; a null row only
            // tests whether a row was fetched.
            var format = FileData.ColumnAttributes.Format;
            Func<SqlDataReader, bool> readHandler = rdr => ReadFetchedRow(format, rdr, row);
            return FetchRow(mode, readHandler);
        }

        public bool FetchRow(FetchType mode, Func<SqlDataReader, bool> op)
        {
            // The mode is validated with the SkipUpdateConcurrency flag masked out, but the full
            // mode, flag included, is sent to the server. Only the six listed fetch types are
            // accepted; any other throws ArgumentException.
            switch (mode & ~FetchType.SkipUpdateConcurrency)
            {
                case FetchType.First:
                case FetchType.Last:
                case FetchType.Next:
                case FetchType.Prev:
                case FetchType.PrevNoAdjust:
                case FetchType.Refresh:
                    break;
                default:
                    throw new ArgumentException(CYRIVO.DataGate.Client.Properties.Strings.SqlCursor_InvalidFetchType, "mode");
            }
            // Passes the cursor handle and mode, followed by the fixed values 0 and 1.
            string query = string.Format(Culture.Culture, Culture.CursorFetch, m_cursorHandle, (int) mode, 0, 1);

            var cmd = new SingleCommand<SqlCursorManager>(this, false, query, CommandBehavior.SingleRow, CommandType.Text, null);
            return cmd.ExecFunction(rdr =>
            {
                if (rdr.FieldCount < 1)
                {
                    throw new DataException("No result sets; expected exactly one.");
                }
                // No row at all means nothing was fetched, so false is returned without calling
                // op. A row is first checked for the error shape, then op decides; ReadFetchedRow,
                // for example, returns false when the status column is not 1.
                if (!rdr.Read())
                {
                    return false;
                }
                ThrowIfErrorResult(rdr, "SqlCursorManager.FetchRow");
                return op(rdr);
            });
        }

        /// <summary>
        /// Creates a new, unopened manager for the same file, cursor type and access mode under a
        /// new lock request. No handles or cached update query are carried over, so the copy must
        /// be opened on its own.
        /// </summary>
        public virtual SqlCursorManager Imitate(LockRequest lr)
        {
            return new SqlCursorManager( FileData, CursorType, m_accessMode, lr );
        }
    }
}
