/*
 * Builds SQL Server SELECT text for keyed and arrival-sequence reads of one table member, with key
 * values passed as named parameters collected into caller-supplied lists. Keyed reads follow a
 * small state machine over s_sectionsTable: GetKeyQuery picks a starting section from the read
 * mode, and each later GetNextQuery moves to the section that continues past the end or beginning
 * of the previous result. GetNextQuery therefore has to follow a GetKeyQuery, GetAllRecords*Query
 * or GetRangeQuery call on the same instance. CurrentSection is the only mutable state these calls
 * share, and it also decides whether ORDER BY runs descending and whether TranslateReadMode swaps
 * read directions. When the format has no key fields, the constructor switches to arrival access,
 * which drops the key filter from all-records and next queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlQueryGenerator
    {
        /// <summary>
        /// Low bits give the comparison against the key (0 none, 1 equal, 2 greater, 3 greater or
        /// equal), and the 0x10 bit marks a descending section. A descending section wraps its
        /// WHERE clause in NOT and reverses every ORDER BY column. Example: NotGTDesc is 0x12, read
        /// as NOT (key &gt; value) in reverse key order.
        /// </summary>
        [Flags]
        private enum QueryTypes
        { // Read all of the file
            All = 0,
            // used to flag a query as the desceding version of the same query
            AllDesc = 0x10,
            // read all records that match the key...
            Equal = 1,
            // read the first record that is greater than a key
            GT = 2,
            // read all records EXCEPT ones that are greater than the key...
            NotGTDesc = AllDesc + GT,

            // read the first record that is greater or equal to key
            GTEQ = 3,
            // read all records EXCEPT ones that are greater or equal to key...
            NotGTEQDesc = AllDesc + GTEQ,

            OppositeFlag = AllDesc
        }

        /// <summary>
        /// Indexes into s_sectionsTable for the two whole-table sections. Both point to themselves
        /// in EOFID and BOFID, so any GetNextQuery after them throws end-of-file.
        /// </summary>
        private enum Sections
        {
            AllRecords = 7,
            AllRecordsDesc = 8
        }

        /// <summary>
        /// Stub for callers of the Get...Query methods; each builder appends the table name after
        /// it with a leading space.
        /// </summary>
        public const string SelectStarFromQueryStub = "Select * from ";
        public AccessMode Mode { get; private set; }
        /// <summary>
        /// Only the first record format supplies key fields and key usages.
        /// </summary>
        public FormatAttr FormatAttr { get { return m_file.FileObject.FileAttr.FormatAttrs[0]; } }
        public bool FileIsResorted { get; private set; }
        public ServerCursors CursorType { get; private set; }
        public bool ReadOnly { get; private set; }
        /// <summary>
        /// Zero when the format is missing or has no key, which the constructor turns into arrival
        /// access; GetKeyQuery rejects keys with more parts than this.
        /// </summary>
        public int TotalKeyCount { get; private set; }
        public string TableName { get { return m_file.Member.SqlName; } }
        public string UserQuery { get; private set; }
        /// <summary>
        /// Index into s_sectionsTable. It starts at 0, is set by GetKeyQuery, GetAllRecords*Query
        /// and GetRangeQuery, and is advanced by GetNextSection.
        /// </summary>
        private int CurrentSection { get; set; }
        private SectionInfo CurrentSectionEntry { get { return s_sectionsTable[CurrentSection]; } }
        private SqlFileDataCommon m_file;

        public SqlQueryGenerator(SqlFileDataCommon file, ServerCursors cursorType, bool bIsReadOnly, string userQuery, bool fileIsResorted)
        {
            m_file = file;
            Mode = file.Mode;
            FileIsResorted = fileIsResorted;
            CursorType = cursorType;
            ReadOnly = bIsReadOnly;
            TotalKeyCount = (FormatAttr == null) ? 0 : FormatAttr.Key.Fields.Length;
            // Without key fields there is nothing to seek or order by, so reads switch to arrival
            // sequence; Mode can therefore hold Arrival even when file.Mode does not.
            if (TotalKeyCount == 0)
            {
                Mode |= AccessMode.Arrival;
            }
            UserQuery = userQuery;
        }

        /// <summary>
        /// One section of the read chain: the query shape it produces, plus the table index to move
        /// to when a forward read runs past its last row (EOFID) or a backward read runs past its
        /// first row (BOFID). An ID equal to the section's own index ends the chain in that
        /// direction.
        /// </summary>
        private struct SectionInfo
        {
            public string FriendlyName;
            public QueryTypes QueryType;
            public int EOFID;
            public int BOFID;
        }

        /// <summary>
        /// Example: a First read starts at 0 (key equal), and a Next past its last row moves
        /// through EOFID to 1 (key greater). A further Next finds EOFID 1 equal to 1 and throws
        /// end-of-file. A Previous from 0 moves through BOFID to 3, the rows below the key in
        /// descending order.
        /// </summary>
        private static readonly SectionInfo[] s_sectionsTable =
        {
            // 0
            new SectionInfo {FriendlyName = "B Equal",                                 QueryType = QueryTypes.Equal,    EOFID= 1, BOFID =  3}, 
            // 1
            new SectionInfo {FriendlyName = "C GT",                                    QueryType = QueryTypes.GT,       EOFID= 1, BOFID =  2}, 
            // 2 
            new SectionInfo {FriendlyName = "AB not GT desc",                          QueryType = QueryTypes.NotGTDesc,EOFID= 2, BOFID =  1}, 
            // 3 
            new SectionInfo {FriendlyName = "A not GTEQ desc",                         QueryType = QueryTypes.NotGTEQDesc,EOFID= 3, BOFID = 4}, 
            // 4
            new SectionInfo {FriendlyName = "BC GTEQ",                                 QueryType = QueryTypes.GTEQ,     EOFID= 4, BOFID =  3}, 
            // 5 
            new SectionInfo {FriendlyName = "BC GT",                                   QueryType = QueryTypes.GT,       EOFID= 5, BOFID =  6}, 
            // 6 
            new SectionInfo {FriendlyName = "A not GT desc",                           QueryType = QueryTypes.NotGTDesc,EOFID= 6, BOFID = 5}, 
            // 7 
            new SectionInfo {FriendlyName = "All Records",                             QueryType = QueryTypes.All,      EOFID= 7, BOFID =  7}, 
            // 8 
            new SectionInfo {FriendlyName = "All Recs desc",                           QueryType = QueryTypes.AllDesc,  EOFID= 8, BOFID =  8},
        };

        /// <summary>
        /// Only these five read modes can start a key read; GetKeyQuery rejects any other. First
        /// and Equal share section 0, so both set the equal-accessor flag, and Last and Greater
        /// both start at section 5.
        /// </summary>
        private static readonly IDictionary<GenericReadMode, int> s_readModeInitialSectionMap = new Dictionary<GenericReadMode, int>()
        {
            /* ReadFirst */ {GenericReadMode.First, 0},
            /* ReadLast  */ {GenericReadMode.Last, 5},
            /* FLGT      */ {GenericReadMode.Greater, 5},
            /* FLGE      */ {GenericReadMode.GTEQ, 4},
            /* FLEQ      */ {GenericReadMode.Equal, 0}
        };

        /// <summary>
        /// Puts the chain in a self-looping whole-table section, so a later GetNextQuery throws
        /// end-of-file at once.
        /// </summary>
        public string GetAllRecordsQuery(string stub)
        {
            var qStmt = new StringBuilder(stub);
            CurrentSection = (int) Sections.AllRecords;
            InternalGetAllRecordsQuery(qStmt);
            return qStmt.ToString();
        }

        /// <summary>
        /// Same as GetAllRecordsQuery, but section 8 carries the descending bit, which reverses
        /// every ORDER BY column.
        /// </summary>
        public string GetAllRecordsDescQuery(string stub)
        {
            var qStmt = new StringBuilder(stub);
            CurrentSection = (int) Sections.AllRecordsDesc;
            InternalGetAllRecordsQuery(qStmt);
            return qStmt.ToString();
        }

        /// <summary>
        /// Continues from the current section: it moves to the EOFID or BOFID neighbour and builds
        /// that section's query for the same key, always with ORDER BY. The equal-accessor result
        /// is dropped, and dgEaEOF is thrown when no neighbour exists.
        /// </summary>
        public string GetNextQuery(string stub, GenericReadMode mode, List<CursorFetchParameter> keyParms, AdgKeyTable key)
        {
            var q = new StringBuilder(stub);
            bool tmp;
            GenerateNextQuery(q, keyParms, mode, key, true, out tmp);
            return q.ToString();
        }

        /// <summary>
        /// Arrival mode adds no key filter and orders only when keys exist; otherwise every key
        /// field is ordered in the section's direction.
        /// </summary>
        private void InternalGetAllRecordsQuery(StringBuilder sb)
        {
            if ((Mode & AccessMode.Arrival) == AccessMode.Arrival)
            {
                GetRrnQuery(sb, CurrentSectionEntry.QueryType);
            }
            else
            {
                GetAllKeyQuery(sb);
            }
        }

        /// <summary>
        /// Starts a new read chain for the read mode and builds its first query. The key must
        /// supply between 1 and TotalKeyCount parts, and keyParms is cleared and refilled with the
        /// parameters the text references. bUseEqualAccessor comes back true only when the starting
        /// section is the equal section, which happens for First and Equal.
        /// </summary>
        public string GetKeyQuery(string queryStub, List<CursorFetchParameter> keyParms, GenericReadMode mode, AdgKeyTable key, bool bWithOrderBy, out bool bUseEqualAccessor)
        {
            if (key.KeyPartCount < 1 || key.KeyPartCount > TotalKeyCount)
            {
                throw new dgException(dgErrorNumber.dgEINVARG);
            }
            if (! s_readModeInitialSectionMap.ContainsKey(mode))
            {
                throw new dgException(dgErrorNumber.dgEaINVMODE);
            }
            CurrentSection = s_readModeInitialSectionMap[mode];
            bUseEqualAccessor = CurrentSectionEntry.QueryType == QueryTypes.Equal;
            var qStmt = new StringBuilder(queryStub);
            InternalGetKeyQuery(qStmt, keyParms, key, bWithOrderBy);
            return qStmt.ToString();
        }

        /// <summary>
        /// The order of the clauses matters. First come the table and lock hint, then the key
        /// WHERE, then the user filter joined with And so it narrows the key condition, and last
        /// the optional ORDER BY over all key fields.
        /// </summary>
        private StringBuilder InternalGetKeyQuery(StringBuilder sb, List<CursorFetchParameter> keyParms, AdgKeyTable key, bool bWithOrderBy)
        {
            var qtype = CurrentSectionEntry.QueryType;
            GetBaseKeyQuery(sb);
            GetKeyWhere(sb, keyParms, key, qtype);
            if (! String.IsNullOrEmpty(UserQuery))
            {
                sb.Append(" And ( ");
                sb.Append(UserQuery);
                sb.Append(" ) ");
            }
            if (bWithOrderBy)
            {
                GetKeyOrderBy(sb, qtype);
            }
            return sb;

        }

        /// <summary>
        /// The parameter is typed from the key field's type. Its value goes through the converter
        /// found under the parameter's column name, so key values reach SQL in the column's form.
        /// </summary>
        private CursorFetchParameter NewKeyParam(FieldAttr keyAttr, ColumnConverters converters, string paramName, 
                                                 object value)
        {
            var p = SqlParameterHelpers.ToParameter(keyAttr.fieldType, ParameterDirection.Input);
            var converter = converters.Get(p.ColAttr.ColumnName);
            p.Param.Value = converter.DgToSqlValue(value);
            p.Param.ParameterName = paramName;
            return p;
        }

        /// <summary>
        /// Writes WHERE ( ... ) using only the first KeyPartCount key fields. Equal joins one
        /// column = parameter test per part with and, while GT and GTEQ build the lexicographic
        /// comparison as or-groups, longest first. A descending section prefixes not, selecting the
        /// rows the ascending form leaves out.
        /// </summary>
        private void GetKeyWhere(StringBuilder clause, List<CursorFetchParameter> keyParms, AdgKeyTable key, QueryTypes queryType)
        {
            // Converters come from the format's column attributes and the first table of the open
            // dataset.
            var converters = ColumnConverters.FromTable(m_file.ColumnAttributes.Format, m_file.OpenDataSet.Tables[0]);

            keyParms.Clear();
            clause.Append(" where ");
            if (queryType.HasFlag(QueryTypes.AllDesc))
            {
                clause.Append("not ");
            }
            clause.Append("( ");
            // Clearing the descending bit leaves just the comparison kind for the branches below.
            queryType &= ~QueryTypes.AllDesc;
            if (queryType == QueryTypes.Equal)
            {            
                clause.Append('(');
                for (int i = 0; i < key.KeyPartCount; i++)
                {
                    var fa = FormatAttr.Key.Fields[i];

                    var cfp = NewKeyParam(fa, converters, String.Format("@keyPart{0}", i), key.Row[i]);
                    keyParms.Add(cfp);

                    if (i > 0) clause.Append(" and ");
                    clause.Append(PathHelper.Bracketed(fa.name));
                    clause.Append("= " + cfp.Param.ParameterName + " ");
                }
                clause.Append(')');
            }
            else if (queryType == QueryTypes.GT || queryType == QueryTypes.GTEQ)
            {
                // Example with three ascending parts A, B, C and GT: (A= @keyPart0 and B=
                // @keyPart1 and C>@keyPart2) or (A= @keyPart0 and B>@keyPart1) or (A>@keyPart0),
                // with the column names bracketed. GTEQ turns only the first group's last test
                // into >=. The set adds each parameter once, although its name appears in several
                // groups.
                var currentKeyParams = new HashSet<string>();
                for (int i = key.KeyPartCount - 1; i >= 0; i--)
                {
                    if (i < key.KeyPartCount - 1) clause.Append(" or ");
                    clause.Append('(');
                    for (int j = 0; j <= i; j++)
                    {
                        var keyAttr = FormatAttr.Key.Fields[j];
                        var name = String.Format("@keyPart{0}", j);

                        if (!currentKeyParams.Contains(name))
                        {
                            var cfp = NewKeyParam(keyAttr, converters, name, key.Row[j]);
                            keyParms.Add(cfp);
                            currentKeyParams.Add(name);
                        }

                        if (j > 0) clause.Append(" and ");
                        clause.Append(PathHelper.Bracketed(keyAttr.name));

                        if (j < i)
                        {
                            clause.Append("= ");
                        }
                        else
                        {
                            // A descending key field compares with < instead of >.
                            if ((FormatAttr.KeyUsages[j] & KeyUsages.DESCEND) == KeyUsages.DESCEND)
                                clause.Append('<');
                            else
                                clause.Append('>');

                            // j + 1 == KeyPartCount holds only in the first, full-length group, so
                            // equality is accepted only on the exact key.
                            if (j + 1 == key.KeyPartCount && queryType == QueryTypes.GTEQ) clause.Append("= ");
                        }
                        clause.Append(name + " ");
                    }
                    clause.Append(')');
                }
            }
            clause.Append(" )");
        }

        /// <summary>
        /// Whole-table keyed read: with no key filter, the user filter, if any, opens the WHERE
        /// clause itself.
        /// </summary>
        private void GetAllKeyQuery(StringBuilder sb)
        {
            GetBaseKeyQuery(sb);
            if (!String.IsNullOrEmpty(UserQuery))
            {
                sb.Append(" Where ( ");
                sb.Append(UserQuery);
                sb.Append(" ) ");
            }
            GetKeyOrderBy(sb, CurrentSectionEntry.QueryType);
        }

        private void GetTable(StringBuilder sb)
        {
            sb.Append(' ');
            sb.Append(TableName);
            sb.Append(' ');
        }

        private void GetBaseKeyQuery(StringBuilder sb)
        {
            GetTable(sb);
            // this chunk of code inserts row locking if the index or arrival sequenced file will be updated later in the same transaction...
            if (!FileIsResorted)
            {
                if (CursorType == ServerCursors.Dynamic || CursorType == ServerCursors.Keyset)
                {
                    if (!ReadOnly)
                        sb.Append("with (ROWLOCK, UPDLOCK) ");
                }
            }
        }

        /// <summary>
        /// Arrival-sequence query built from GetTable alone, so it never gets the lock hint or a
        /// key filter. ORDER BY on the key fields is added only when the format has keys.
        /// </summary>
        private void GetRrnQuery(StringBuilder sb, QueryTypes qtype)
        {
            GetTable(sb);
            if (!String.IsNullOrEmpty(UserQuery))
            {
                sb.Append(" Where ( ");
                sb.Append(UserQuery);
                sb.Append(" ) ");
            }
            if (TotalKeyCount > 0)
            {
                GetKeyOrderBy(sb, qtype);
            }
        }

        /// <summary>
        /// Lists every key field, not just the parts of the current key, each ASC unless its usage
        /// is DESCEND, and a descending section flips each direction. Example: A ascending and B
        /// descending give A ASC, B DESC, and in section 8 they give A DESC, B ASC.
        /// </summary>
        private void GetKeyOrderBy(StringBuilder sb, QueryTypes queryType)
        {
            sb.Append(" order by ");
            for (int i = 0; i < TotalKeyCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(PathHelper.Bracketed(FormatAttr.Key.Fields[i].name));

                bool long_key_ascend = (FormatAttr.KeyUsages[i] & KeyUsages.DESCEND) != KeyUsages.DESCEND;
                if (queryType.HasFlag(QueryTypes.AllDesc)) long_key_ascend = !long_key_ascend;

                if (long_key_ascend)
                {
                    sb.Append(" ASC");
                }
                else
                {
                    sb.Append(" DESC");
                }
            }
        }

        /// <summary>
        /// Stub, table and optional user filter only, with no lock hint and no ORDER BY.
        /// </summary>
        public StringBuilder GetSelectSomethingFrom(string stub)
        {
            var ret = new StringBuilder(stub);
            ret.Append(' ');
            ret.Append(TableName);
            ret.Append(' ');
            if (! String.IsNullOrEmpty(UserQuery))
            {
                ret.Append("Where ( ");
                ret.Append(UserQuery);
                ret.Append(" ) ");
            }
            return ret;
        }

        /// <summary>
        /// Builds a bounded key read between firstKey and lastKey into the caller's builder. The
        /// key WHERE comes before the user filter, which is joined with and, and ORDER BY is added
        /// only when bIndexed. It also resets CurrentSection to a whole-table section, so a
        /// following GetNextQuery throws end-of-file.
        /// </summary>
        public StringBuilder GetRangeQuery(StringBuilder sb, RangeMode mode, bool bIndexed, AdgKeyTable firstKey,
                                RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast, List<CursorFetchParameter> parms)
        {
            int cCommonKeyPartCount;
            int cDifferentFirstKeyFields;
            int cDifferentLastKeyFields;
            // SameAsFirst makes the whole first key an equality prefix. Example: a two-part first
            // key gives 2 common parts and no differing fields, so the WHERE holds just two
            // equality tests, or 1=0 when rangeFirst is Exclude.
            if (rangeLast == RangeLast.SameAsFirst)
            {
                cCommonKeyPartCount = firstKey.KeyPartCount;
                cDifferentFirstKeyFields = 0;
                cDifferentLastKeyFields = 0;
            }
            else
            {
                cCommonKeyPartCount = AdgKeyUtils.GetCommonValueKeyPartCount(firstKey, lastKey);
                cDifferentFirstKeyFields = firstKey.KeyPartCount - cCommonKeyPartCount;
                cDifferentLastKeyFields = lastKey.KeyPartCount - cCommonKeyPartCount;
            }
            CurrentSection = (int) Sections.AllRecords;
            // RangeMode.Last only reverses the ORDER BY direction through section 8; the bounds
            // stay the same.
            if (mode == RangeMode.Last)
            {
                CurrentSection = (int) Sections.AllRecordsDesc;
            }
            GetBaseKeyQuery(sb);
            GetRangeWhere(sb, cCommonKeyPartCount, cDifferentFirstKeyFields, cDifferentLastKeyFields,
                firstKey, rangeFirst, lastKey, rangeLast, parms);

            if (!String.IsNullOrEmpty(UserQuery))
            {
                sb.Append(" and ( ");
                sb.Append(UserQuery);
                sb.Append(" ) ");
            }
            if (bIndexed)
            {
                GetKeyOrderBy(sb, CurrentSectionEntry.QueryType);
            }
            return sb;
        }

        private void GetRangeWhere(StringBuilder sb, int cCommonKeyValues, int cDifferentFirstKeyFields, int cDifferentLastKeyFields,
                                    AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast, List<CursorFetchParameter> parms)
        {
            parms.Clear();
            // A bound with no fields beyond the common prefix can only be met by exact equality,
            // so excluding it leaves no rows. In that case 1=0 yields an empty result and parms
            // stays empty.
            if (cDifferentFirstKeyFields == 0 && rangeFirst == RangeFirst.Exclude || cDifferentLastKeyFields == 0 && rangeLast == RangeLast.Exclude)
            {
                sb.Append(" where ( 1=0 ) ");
                return;
            }
            var converters = ColumnConverters.FromTable(m_file.ColumnAttributes.Format, m_file.OpenDataSet.Tables[0]);
            var keyFields = FormatAttr.Key.Fields;

            // Layout: equality on the common prefix (@key0 and on), then a lower bound over the
            // first key's remaining fields (@first0 and on), then an upper bound over the last
            // key's (@last0 and on), all joined with and. @first and @last numbering restarts at 0
            // while their columns start after the prefix.
            sb.Append(" where ( ");
            // Generate the common fields portion of the where clause
            for (int i = 0;  i < cCommonKeyValues; i++)
            {
                var keyAttr = keyFields[i];
                var cfp = NewKeyParam(keyAttr, converters, String.Format("@key{0}", i), firstKey.Row[i]);
                parms.Add(cfp);
                if (i > 0) sb.Append(" and ");
                sb.Append(PathHelper.Bracketed(keyAttr.name));
                sb.Append("= " + cfp.Param.ParameterName + " ");
            }
            // generate the first key portion of the where clause
            if (cDifferentFirstKeyFields > 0)
            {
                if (cCommonKeyValues > 0) sb.Append(" and ");
                sb.Append(" ( ");
                var currentKeyParms = new HashSet<string>();
                // Same or-group chain as GetKeyWhere. Example: one common field plus differing
                // fields B and C with Include give (B= @first0 and C>= @first1) or (B> @first0)
                // for ascending fields; a DESCEND field uses < instead.
                for (int i = cDifferentFirstKeyFields - 1; i >= 0; i--)
                {
                    if (i < cDifferentFirstKeyFields - 1) sb.Append(" or ");
                    sb.Append('(');
                    for (int j = 0;  j <= i; j++)
                    {
                        var keyAttr = keyFields[j + cCommonKeyValues];
                        var name = String.Format("@first{0}", j);

                        if (!currentKeyParms.Contains(name))
                        {
                            var cfp = NewKeyParam(keyAttr, converters, name, firstKey.Row[j + cCommonKeyValues]);
                            parms.Add(cfp);
                            currentKeyParms.Add(name);
                        }

                        if (j > 0) sb.Append(" and ");
                        sb.Append(PathHelper.Bracketed(keyAttr.name));
                        if (j == i)
                        {
                            if ((FormatAttr.KeyUsages[j + cCommonKeyValues] & KeyUsages.DESCEND) == KeyUsages.DESCEND)
                            {
                                sb.Append('<');
                            }
                            else
                            {
                                sb.Append('>');
                            }
                            // Inclusion applies only to the full-length group, which compares the
                            // whole first key.
                            if (i == cDifferentFirstKeyFields - 1 && rangeFirst == RangeFirst.Include) sb.Append('=');
                        }
                        else
                        {
                            sb.Append('=');
                        }
                        sb.Append(" " + name + " ");
                    }
                    sb.Append(')');
                }
                sb.Append(" )");
            }
            // generate the last key portion of the where clause
            if (cDifferentLastKeyFields > 0)
            {
                // Mirror of the lower bound, with < (or > for DESCEND fields) and values taken
                // from lastKey.
                sb.Append(" and (");
                var currentKeyParms = new HashSet<string>();
                for (int i = cDifferentLastKeyFields - 1; i >= 0; i--)
                {
                    if (i < cDifferentLastKeyFields - 1) sb.Append(" or ");
                    sb.Append('(');
                    for (int j = 0; j <= i; j++)
                    {
                        var keyAttr = keyFields[j + cCommonKeyValues];
                        var name = String.Format("@last{0}", j);

                        if (!currentKeyParms.Contains(name))
                        {
                            var cfp = NewKeyParam(keyAttr, converters, name, lastKey.Row[j + cCommonKeyValues]);
                            parms.Add(cfp);
                            currentKeyParms.Add(name);
                        }

                        if (j > 0) sb.Append(" and ");
                        sb.Append(PathHelper.Bracketed(keyAttr.name));
                        if (j == i)
                        {
                            if ((FormatAttr.KeyUsages[j + cCommonKeyValues] & KeyUsages.DESCEND) == KeyUsages.DESCEND)
                            {
                                sb.Append('>');
                            }
                            else
                            {
                                sb.Append('<');
                            }
                            // Include turns the full-length group's test into <= or >=.
                            if (i == cDifferentLastKeyFields - 1 && rangeLast == RangeLast.Include) sb.Append('=');
                        }
                        else
                        {
                            sb.Append('=');
                        }
                        sb.Append(" " + name + " ");
                    }
                    sb.Append(')');
                }
                sb.Append(" )");
            }
            sb.Append(" )");
        }

        /// <summary>
        /// Moves CurrentSection to the neighbour for the direction. When that neighbour is the
        /// section itself, it throws dgEaEOF and leaves CurrentSection unchanged.
        /// </summary>
        private void GetNextSection(bool forward)
        {
            int nextSection;

            var cs = CurrentSectionEntry;
            nextSection = forward ? cs.EOFID : cs.BOFID;
            if (nextSection == CurrentSection)
            {
                throw new dgException(dgErrorNumber.dgEaEOF);
            }
            CurrentSection = nextSection;
        }

        /// <summary>
        /// Direction is decided from the current section before moving: in a descending section
        /// TranslateReadMode swaps Next and Previous, so a Next read follows BOFID. The query is
        /// then built for the new section. Arrival mode passes QueryTypes.All, so its ordering is
        /// never reversed.
        /// </summary>
        private void GenerateNextQuery(StringBuilder queryStub, List<CursorFetchParameter> keyParms, GenericReadMode readMode, AdgKeyTable key, bool bWithOrderBy, out bool useEqualAccessor)
        {
            GenericReadMode mode = TranslateReadMode(readMode);
            useEqualAccessor = false;

            // Only Previous and PreviousEQ count as backward; every other mode moves forward.
            bool bForwardReadMode =  (mode != GenericReadMode.Previous) &&
                                    (mode != GenericReadMode.PreviousEQ);

            GetNextSection(bForwardReadMode);

            useEqualAccessor = CurrentSectionEntry.QueryType == QueryTypes.Equal;

            if ((Mode & AccessMode.Arrival) == AccessMode.Arrival)
            {
                GetRrnQuery(queryStub, QueryTypes.All);
            }
            else
            {
                InternalGetKeyQuery(queryStub, keyParms, key, bWithOrderBy);
            }

        }

        /// <summary>
        /// Swaps Next/Previous and NextEQ/PreviousEQ while the current section is descending,
        /// because its rows come back in reverse. Other modes, and all modes in ascending sections,
        /// pass through unchanged.
        /// </summary>
        public GenericReadMode TranslateReadMode(GenericReadMode mode)
        {
            if (CurrentSectionEntry.QueryType.HasFlag(QueryTypes.AllDesc))
            {
                switch (mode)
                {
                    case GenericReadMode.Next:
                        return GenericReadMode.Previous;
                    case GenericReadMode.NextEQ:
                        return GenericReadMode.PreviousEQ;
                    case GenericReadMode.Previous:
                        return GenericReadMode.Next ;
                    case GenericReadMode.PreviousEQ:
                        return GenericReadMode.NextEQ;
                }
            }
            return mode;
        }
    }
}
