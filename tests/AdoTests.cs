// Tests of the ADO provider (*SQLCLIENT) parts that run without SQL Server: the licence check that
// stops every open, the SQL that SqlQueryGenerator builds for keyed reads and ranges, the path and
// name helpers, the date and time column converters, and the 33 embedded scripts.
// The provider's units are internal and the library grants no InternalsVisibleTo, so they are
// reached by reflection (Ado below). A member's open needs a live server, so the query generator
// gets its file as the open would leave it: the file attributes that SqlFileObject reads from the
// catalog (fields mapped by SqlFileAttr), the member's SQL name and the open DataSet's table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using FormatterServices = System.Runtime.Serialization.FormatterServices;
using System.Text;
using System.Text.RegularExpressions;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.SqlServer;
using Xunit;

namespace CYRIVO.DataGate.Client.Tests
{
    /// <summary>Reflection access to the library's internal types.</summary>
    static class Ado
    {
        /// <summary>
        /// Public and non-public, instance and static together, so one lookup reaches private
        /// fields, internal constructors and static helpers alike; Set adds DeclaredOnly to this
        /// when it walks base classes.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Any public type of the library gives its assembly, and with it every internal type by
        /// full name.
        /// </summary>
        static readonly Assembly Library = typeof(AdgConnection).Assembly;

        /// <summary>
        /// The true argument makes a misspelt type name fail here with a TypeLoadException instead
        /// of passing a null on to the next reflection call.
        /// </summary>
        public static Type T(string name) => Library.GetType(name, true);

        /// <summary>
        /// With the All flags, Activator also finds non-public constructors; args must fit one
        /// constructor's parameter types in order, or a MissingMethodException is thrown.
        /// </summary>
        public static object New(string type, params object[] args) => Activator.CreateInstance(T(type), All, null, args, null);

        /// <summary>An object made without running its constructor, with the named members set.</summary>
        public static object Bare(string type, params object[] members)
        {
            // No constructor or field initializer runs, so every field starts at its default and
            // only the members named by the caller hold values.
            var o = FormatterServices.GetUninitializedObject(T(type));
            // A finalizer, if the type has one, would otherwise later run on an object that no
            // constructor set up.
            GC.SuppressFinalize(o);
            return Set(o, members);
        }

        /// <summary>Sets fields or properties by name: name, value, name, value, ...</summary>
        public static object Set(object o, params object[] members)
        {
            // The arguments come in name/value pairs; an odd count fails on members[i + 1] with an
            // IndexOutOfRangeException.
            for (int i = 0; i < members.Length; i += 2)
            {
                var name = (string)members[i];
                var t = o.GetType();
                // DeclaredOnly plus the walk up BaseType is needed because GetField on a derived
                // type does not return private fields of its base classes; once past object the
                // lookup throws MissingMemberException.
                while (t.GetField(name, All | BindingFlags.DeclaredOnly) == null && t.GetProperty(name, All | BindingFlags.DeclaredOnly) == null)
                    t = t.BaseType ?? throw new MissingMemberException(o.GetType().Name, name);
                // When a type declares both a field and a property of that name, the field wins; a
                // property needs a setter, which may be private.
                var f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null) f.SetValue(o, members[i + 1]);
                else t.GetProperty(name, All | BindingFlags.DeclaredOnly).SetValue(o, members[i + 1]);
            }
            return o;
        }

        /// <summary>
        /// Only properties are read here, looked up on the object's runtime type; fields are
        /// reached through Set alone.
        /// </summary>
        public static object Get(object o, string property) => o.GetType().GetProperty(property, All).GetValue(o);

        /// <summary>Calls a method (static when target is a Type); out arguments come back in args.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            // A Type as target selects a static call, with null passed to Invoke as the instance.
            var type = target as Type ?? target.GetType();
            // GetMethod by name alone throws AmbiguousMatchException for an overloaded name;
            // Invoke writes out and ref results back into args, where KeyQuery reads them. The
            // catch rethrows the inner exception with its own stack, so Assert.Throws sees the
            // library's dgException rather than TargetInvocationException; the bare throw after it
            // only satisfies the compiler.
            try { return type.GetMethod(method, All).Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Reflection will not store an ArrayList, or an object[], in a field typed as an array of
        /// an internal element type, so a typed array is made here.
        /// </summary>
        public static Array ArrayOf(string type, IList items)
        {
            var a = Array.CreateInstance(T(type), items.Count);
            // CopyTo throws InvalidCastException when an item is not of the named type.
            items.CopyTo(a, 0);
            return a;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, so value must match a member name exactly, e.g.
        /// "Equal" or "ScrollLocks".
        /// </summary>
        public static object Enum(string type, string value) => System.Enum.Parse(T(type), value);
    }

    public class AdoTests
    {
        /// <summary>
        /// Namespace prefix of the provider's internal types, joined to a class name as in Gen +
        /// "SqlScript".
        /// </summary>
        const string Gen = "CYRIVO.DataGate.ADO.";
        /// <summary>
        /// The select prefix that the generator methods extend; the expected SQL shows the
        /// generator adding a space of its own, so two spaces stand before the table name.
        /// </summary>
        const string Stub = "Select * from ";
        /// <summary>
        /// The member's quoted SQL name, set as m_sqlName and echoed verbatim into every expected
        /// query.
        /// </summary>
        const string Table = "\"dbo\".\"ORDERS\"";

        /// <summary>
        /// Fails the test unless a dgException is thrown, and then gives its error number for
        /// comparison.
        /// </summary>
        static dgErrorNumber Error(Action a) => Assert.Throws<dgException>(a).Error;

        // ---- Licence ------------------------------------------------------------------------

        [Fact]
        public void OpenOnSqlClientProfileStopsAtTheLicenceCheck()
        {
            // Only the platform attribute selects the SQL provider; no server is reached, because
            // the open fails before connecting.
            using (var cn = new AdgConnection(new SourceProfile { PlatformAttribute = "*SQLCLIENT", Server = "127.0.0.1", Label = "SALES" }))
            {
                var e = Assert.Throws<dgException>(() => cn.Open());
                // Besides the error number and text, the connection must still report Closed after
                // the failed open.
                Assert.Equal(dgErrorNumber.dgEsADOPCODE, e.Error);
                Assert.Equal("The product code of the SQL Server licence is not valid.", e.Message);
                Assert.Equal(ConnectionState.Closed, cn.State);
            }
        }

        // ---- Libraries and record locks -----------------------------------------------------

        static AdgConnection SqlClient() => new AdgConnection(new SourceProfile { PlatformAttribute = "*SQLCLIENT", Server = "127.0.0.1", Label = "SALES" });

        // A library is a database: the rename goes to the server (whose open stops at the licence
        // check here), and the path changes only once the server has renamed it.
        [Fact]
        public void RenamingALibraryRenamesItsDatabaseOnTheServer()
        {
            // Each call builds a new connection that is never opened, so server work fails at the
            // licence check.
            using (var cn = SqlClient())
            {
                var dir = AdgFactory.NewDirectory(cn, "/SALES");
                // The rename has to open the server connection, so it throws the licence error
                // before anything changes.
                Assert.Equal(dgErrorNumber.dgEsADOPCODE, Error(() => dir.Rename("SALES2")));
                // The directory's path is unchanged after the failed rename.
                Assert.Equal("/SALES", dir.ToString());
            }
        }

        // A record read with a lock holds a scroll lock until the cursor moves; releasing it
        // refetches the row on the file-data session (here one that is not open).
        [Fact]
        public void ReleasingTheCurrentRecordRefetchesItOnTheSession()
        {
            var cn = SqlClient();
            // The source gets a SqlConnection that is never opened, so the refetch fails in the
            // client library rather than on a server.
            cn.GetType().GetProperty("SourceProvider", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(cn, Ado.Bare(Gen + "SqlSource", "m_sqlFileAccess", new SqlConnection()));
            // NewFile gives the file object that the data holder's m_fileObj would hold after an
            // open.
            var file = Ado.Bare(Gen + "SqlFileData", "m_fileObj", AdgFactory.NewFile(cn, "/SALES/ORDERS"));
            // Dynamic server cursors with read, write, change and delete access and a write lock,
            // the request that a locked read makes.
            var cursor = Ado.New(Gen + "SqlCursorManager", file, ServerCursors.Dynamic, AccessMode.RWCD, LockRequest.Write);
            // Scroll-lock concurrency and the non-zero cursor and prepared handles give the
            // manager the state that a locked read leaves; the handle values reach no server,
            // because the closed connection fails first.
            Ado.Set(cursor, "ActualConcurrency", Ado.Enum(Gen + "ConcurrencyControl", "ScrollLocks"), "m_cursorHandle", 1, "m_prepHandle", 1);
            Ado.Set(file, "CursorManager", cursor);
            // The public adapter is made bare with only its file data set, so ReleaseCurrent goes
            // straight to the cursor above.
            var adapter = (FileAdapter)Ado.Bare("CYRIVO.DataGate.Client.FileAdapter", "m_file", file);
            var e = Assert.Throws<dgException>(() => adapter.ReleaseCurrent());
            // The SqlClient failure comes back wrapped as the unknown SQL error, with the client
            // library's message; only its start is checked.
            Assert.Equal(dgErrorNumber.dgEqSQLUNKNOWN, e.Error);
            Assert.StartsWith("BeginExecuteReader requires an open", e.Message);
        }

        // ---- Query generation ---------------------------------------------------------------

        /// <summary>The open DataSet of a member; its table is added by the test.</summary>
        sealed class MemberDataSet : AdgDataSet
        {
            /// <summary>
            /// The base constructor gets the DataSet's name; the overrides below build nothing, so
            /// the test's added table is the only one present.
            /// </summary>
            public MemberDataSet() : base("ORDERS") { }
            public override void Initialize() { }
            public override void InitializeFormats() { }
        }

        /// <summary>A column as SqlFileObject reads it from FormatAttributes: name, type, max length, precision, scale.</summary>
        sealed class Col
        {
            /// <summary>
            /// Length is the column's maximum length in bytes as the catalog gives it; Precision
            /// and Scale matter for the date and time columns; DataType is the CLR type of the
            /// DataTable column.
            /// </summary>
            public string Name, SqlType; public short Length, Precision; public int Scale; public bool Descending; public Type DataType;
            public Col(string name, string sqlType, short length, Type dataType, bool descending = false, short precision = 0, int scale = 0)
            { Name = name; SqlType = sqlType; Length = length; DataType = dataType; Descending = descending; Precision = precision; Scale = scale; }
        }

        /// <summary>
        /// A ten-character ascending key part.
        /// </summary>
        static readonly Col Cust = new Col("CUST", "char", 10, typeof(string));
        /// <summary>
        /// The descending part, which makes the generated order and comparisons flip, e.g. ORDNO
        /// DESC in the whole-file order.
        /// </summary>
        static readonly Col OrdNo = new Col("ORDNO", "int", 4, typeof(int), descending: true);

        /// <summary>
        /// A generator for a member whose key is the given columns (no key: an arrival file), opened
        /// for read/write with dynamic cursors unless readOnly.
        /// </summary>
        static object Generator(Col[] keys, bool readOnly = false, string userQuery = null)
        {
            // Each mapped column becomes one FieldAttr, used both for the record and, unless the
            // file is keyless, for the key.
            var fields = new ArrayList();
            var table = new DataTable("ORDERS");
            // A keyless file still needs a record column, so CUST alone is used, with an empty
            // key.
            foreach (var c in keys.Length == 0 ? new[] { Cust } : keys)
            {
                // Argument list of MapDmoTypeToAdbType in order: name, the SQL type twice, length,
                // precision, scale, ordinal, a flag, and three trailing nulls that receive
                // results; slot 8 is read below as the field type.
                var map = new object[] { c.Name, c.SqlType, c.SqlType, c.Length, c.Precision, c.Scale, fields.Count, false, null, null, null };
                Ado.Call(Ado.T(Gen + "SqlFileAttr"), "MapDmoTypeToAdbType", map);
                // Usage BOTH and an ordinal equal to the column's position, as the catalog reader
                // would set them.
                fields.Add(Ado.Bare("CYRIVO.DataGate.Common.FieldAttr", "name", c.Name, "fieldType", map[8],
                    "fieldUsage", new BitVector32((int)FieldUsages.BOTH), "ordinal", fields.Count));
                // The CLR column type decides how key values are typed when the generator binds
                // them.
                table.Columns.Add(c.Name, c.DataType);
            }
            var record = Ado.Bare("CYRIVO.DataGate.Common.FieldRefs", "Fields", Ado.ArrayOf("CYRIVO.DataGate.Common.FieldAttr", fields));
            // The key reuses the record's FieldAttr objects, so key part i is record field i, both
            // in the order of keys.
            var key = Ado.Bare("CYRIVO.DataGate.Common.FieldRefs", "Fields", Ado.ArrayOf("CYRIVO.DataGate.Common.FieldAttr", keys.Length == 0 ? new ArrayList() : fields));
            // One usage per key column; with CUST ascending and ORDNO descending the order becomes
            // "CUST" ASC, "ORDNO" DESC.
            var format = Ado.Bare("CYRIVO.DataGate.Common.FormatAttr", "Record", record, "Key", key,
                "KeyUsages", keys.Select(c => c.Descending ? KeyUsages.DESCEND : KeyUsages.ASCEND).ToArray());
            var fileAttr = Ado.Bare("CYRIVO.DataGate.Common.FileAttr", "FormatAttrs", Ado.ArrayOf("CYRIVO.DataGate.Common.FormatAttr", new[] { format }));
            var ds = new MemberDataSet();
            ds.Tables.Add(table);
            // Read with change access and readOnly false give the read/write cursor whose queries
            // carry the row lock hint.
            var file = Ado.Bare(Gen + "SqlFileData",
                "m_fileObj", Ado.Bare(Gen + "SqlFileObject", "m_fileAttr", fileAttr),
                "m_memberObj", Ado.Bare(Gen + "SqlMember", "m_sqlName", Table),
                "m_accessMode", AccessMode.Read | AccessMode.Change, "OpenDataSet", ds);
            // Trailing arguments: dynamic server cursors, the read-only flag, the user's selection
            // text (null for none) and a final false flag.
            return Ado.New(Gen + "SqlQueryGenerator", file, ServerCursors.Dynamic, readOnly, userQuery, false);
        }

        static AdgKeyTable Key(Col[] cols, params object[] values)
        {
            // The key's columns are typed like the member's, so bound values keep their types
            // (string, int or DateTime).
            var table = new DataTable();
            foreach (var c in cols) table.Columns.Add(c.Name, c.DataType);
            var key = new AdgKeyTable(table);
            for (int i = 0; i < values.Length; i++) key.Row[i] = values[i];
            // Only the given values count as key parts: Key(cols, "C1") on two columns is a
            // one-part partial key, and no values at all give zero parts.
            key.KeyPartCount = values.Length;
            return key;
        }

        /// <summary>
        /// The element type is internal, so the generic list is closed over it at run time; the
        /// generator appends the parameters it binds.
        /// </summary>
        static IList NewParms() => (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Ado.T(Gen + "CursorFetchParameter")));

        /// <summary>The bound parameters as "name=value".</summary>
        static string Bound(IList parms) =>
            string.Join(" ", parms.Cast<object>().Select(p => (SqlParameter)Ado.Get(p, "Param")).Select(p => p.ParameterName + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture)));

        static string KeyQuery(object gen, IList parms, string mode, AdgKeyTable key, out bool equalAccessor)
        {
            // Slot 4 is passed true; slot 5 is the out value that reports whether an equal
            // accessor was used.
            var args = new object[] { Stub, parms, Ado.Enum("CYRIVO.DataGate.Common.GenericReadMode", mode), key, true, null };
            var sql = (string)Ado.Call(gen, "GetKeyQuery", args);
            equalAccessor = (bool)args[5];
            return sql;
        }

        /// <summary>
        /// This method takes its arguments in a different order from GetKeyQuery: stub, mode,
        /// parameters, key.
        /// </summary>
        static string NextQuery(object gen, IList parms, string mode, AdgKeyTable key) =>
            (string)Ado.Call(gen, "GetNextQuery", Stub, Ado.Enum("CYRIVO.DataGate.Common.GenericReadMode", mode), parms, key);

        [Fact]
        public void WholeFileQueriesFollowTheKeyOrder()
        {
            var gen = Generator(new[] { Cust, OrdNo }, readOnly: true);
            // The descending query flips every part: CUST ASC, ORDNO DESC becomes CUST DESC, ORDNO
            // ASC.
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  order by \"CUST\" ASC, \"ORDNO\" DESC", Ado.Call(gen, "GetAllRecordsQuery", Stub));
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  order by \"CUST\" DESC, \"ORDNO\" ASC", Ado.Call(gen, "GetAllRecordsDescQuery", Stub));
        }

        [Fact]
        public void KeylessFileIsReadInArrivalOrder()
        {
            var gen = Generator(new Col[0], userQuery: "CUST <> 'X'");
            // Without a key no order by is added, and the user text is wrapped in parentheses
            // inside the where clause.
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  Where ( CUST <> 'X' ) ", Ado.Call(gen, "GetAllRecordsQuery", Stub));
        }

        [Fact]
        public void EqualKeyReadMatchesEveryPartAndAndsTheUserQuery()
        {
            var gen = Generator(new[] { Cust, OrdNo }, readOnly: true, userQuery: "CUST <> 'X'");
            var parms = NewParms();
            // Both parts are given, so each part is compared with = and the comparisons are joined
            // by and.
            var sql = KeyQuery(gen, parms, "Equal", Key(new[] { Cust, OrdNo }, "C1", 7), out bool equal);
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  where ( (\"CUST\"= @keyPart0  and \"ORDNO\"= @keyPart1 ) ) And ( CUST <> 'X' )  order by \"CUST\" ASC, \"ORDNO\" DESC", sql);
            Assert.True(equal);
            // Parameters are named keyPart0, keyPart1 in key order and carry the values unchanged.
            Assert.Equal("@keyPart0=C1 @keyPart1=7", Bound(parms));
        }

        // A descending key part compares the other way round: what follows a key in key order
        // is smaller in that part. The read/write dynamic cursor adds the row lock hint.
        [Theory]
        [InlineData("Greater", "( (\"CUST\"= @keyPart0  and \"ORDNO\"<@keyPart1 ) or (\"CUST\">@keyPart0 ) )")]
        [InlineData("GTEQ", "( (\"CUST\"= @keyPart0  and \"ORDNO\"<= @keyPart1 ) or (\"CUST\">@keyPart0 ) )")]
        public void GreaterKeyReadsCompareEachPrefix(string mode, string where)
        {
            var gen = Generator(new[] { Cust, OrdNo });
            var parms = NewParms();
            // Trace for Greater with (C1, 7): rows with CUST = C1 and ORDNO below 7, since that
            // part descends, or any CUST above C1; GTEQ only turns the < into <=.
            var sql = KeyQuery(gen, parms, mode, Key(new[] { Cust, OrdNo }, "C1", 7), out bool equal);
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\" with (ROWLOCK, UPDLOCK)  where " + where + " order by \"CUST\" ASC, \"ORDNO\" DESC", sql);
            // A range comparison is not an equal accessor.
            Assert.False(equal);
            Assert.Equal("@keyPart0=C1 @keyPart1=7", Bound(parms));
        }

        [Fact]
        public void KeyReadRefusesBadPartCountsAndModes()
        {
            var gen = Generator(new[] { Cust });
            // A key with zero parts is an invalid argument; a key read in Next mode is refused as
            // an invalid mode.
            Assert.Equal(dgErrorNumber.dgEINVARG, Error(() => KeyQuery(gen, NewParms(), "Equal", Key(new[] { Cust }), out _)));
            Assert.Equal(dgErrorNumber.dgEaINVMODE, Error(() => KeyQuery(gen, NewParms(), "Next", Key(new[] { Cust }, "C1"), out _)));
        }

        // After the records equal to a key, a next read goes on to those after it and then ends;
        // a previous read goes to those before it, read backwards.
        [Fact]
        public void ReadsPastAnEqualKeyMoveToTheNeighbouringSection()
        {
            var gen = Generator(new[] { Cust }, readOnly: true);
            var key = Key(new[] { Cust }, "C1");
            var parms = NewParms();
            // The equal read leaves the generator's position on the C1 section, which the next
            // call builds on.
            KeyQuery(gen, parms, "Equal", key, out _);
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  where ( (\"CUST\">@keyPart0 ) ) order by \"CUST\" ASC", NextQuery(gen, parms, "Next", key));
            // The first Next already moved past the equal section and nothing follows it, so a
            // second Next reports end of file.
            Assert.Equal(dgErrorNumber.dgEaEOF, Error(() => NextQuery(gen, parms, "Next", key)));

            KeyQuery(gen, parms, "Equal", key, out _);
            // Previous selects what is not at or after C1 and orders it descending; the mode
            // passed on for that query becomes Next, as the last assertion shows.
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  where not ( (\"CUST\">= @keyPart0 ) ) order by \"CUST\" DESC", NextQuery(gen, parms, "Previous", key));
            Assert.Equal("Next", Ado.Call(gen, "TranslateReadMode", Ado.Enum("CYRIVO.DataGate.Common.GenericReadMode", "Previous")).ToString());
        }

        /// <summary>
        /// The query grows in a StringBuilder that the generator returns; its text is compared.
        /// </summary>
        static string Range(object gen, IList parms, RangeMode mode, bool indexed, AdgKeyTable first, RangeFirst rf, AdgKeyTable last, RangeLast rl) =>
            Ado.Call(gen, "GetRangeQuery", new StringBuilder(Stub), mode, indexed, first, rf, last, rl, parms).ToString();

        [Fact]
        public void RangeKeepsTheCommonPartsEqualAndBoundsTheRest()
        {
            var gen = Generator(new[] { Cust, OrdNo }, readOnly: true);
            var parms = NewParms();
            var cols = new[] { Cust, OrdNo };
            // Trace: first (C1, 9) included and last (C1, 5) excluded share CUST = C1; ORDNO
            // descends, so the range runs from 9 down: ORDNO <= 9 and ORDNO > 5, i.e. 9, 8, 7 and
            // 6.
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\"  where ( \"CUST\"= @key0  and  ( (\"ORDNO\"<= @first0 ) ) and ((\"ORDNO\"> @last0 ) ) ) order by \"CUST\" ASC, \"ORDNO\" DESC",
                Range(gen, parms, RangeMode.First, true, Key(cols, "C1", 9), RangeFirst.Include, Key(cols, "C1", 5), RangeLast.Exclude));
            // The shared part binds as key0 and the bounds as first0 and last0.
            Assert.Equal("@key0=C1 @first0=9 @last0=5", Bound(parms));
        }

        [Theory]
        [InlineData(RangeFirst.Include, RangeMode.Last, true, " where ( \"CUST\"= @key0  ) order by \"CUST\" DESC, \"ORDNO\" ASC", "@key0=C1")]
        [InlineData(RangeFirst.Include, RangeMode.First, false, " where ( \"CUST\"= @key0  )", "@key0=C1")]
        [InlineData(RangeFirst.Exclude, RangeMode.First, true, " where ( 1=0 )  order by \"CUST\" ASC, \"ORDNO\" DESC", "")]
        public void RangeOfOneKey(RangeFirst rangeFirst, RangeMode mode, bool indexed, string rest, string bound)
        {
            var gen = Generator(new[] { Cust, OrdNo }, readOnly: true);
            var parms = NewParms();
            var first = Key(new[] { Cust, OrdNo }, "C1");
            // SameAsFirst reuses the one-part first key: only CUST = C1 is bound; Last mode
            // reverses the order, an unindexed read has no order by, and an excluded first key
            // leaves the empty range 1=0 with nothing bound.
            Assert.Equal("Select * from  \"dbo\".\"ORDERS\" " + rest, Range(gen, parms, mode, indexed, first, rangeFirst, first, RangeLast.SameAsFirst));
            Assert.Equal(bound, Bound(parms));
        }

        // ---- Column converters --------------------------------------------------------------

        // A key value of DateTime.MaxValue/MinValue binds the column type's own limit (for time
        // and datetime2, at the column's scale); other values pass as they are.
        [Theory]
        [InlineData("date", 3, 10, 0, "9999-12-31 00:00:00.0000000", "0001-01-01 00:00:00.0000000", "2024-02-29 13:05:09.0000000")]
        [InlineData("datetime2", 6, 22, 2, "9999-12-31 23:59:59.9900000", "0001-01-01 00:00:00.0000000", "2024-02-29 13:05:09.0000000")]
        [InlineData("datetime", 8, 23, 3, "9999-12-31 23:59:59.9970000", "1753-01-01 00:00:00.0000000", "2024-02-29 13:05:09.0000000")]
        [InlineData("time", 4, 12, 3, "23:59:59.9990000", "00:00:00", "13:05:09")]
        public void DateTimeKeyLimitsBindTheColumnLimits(string sqlType, short length, short precision, int scale, string max, string min, string other)
        {
            // SHIPPED is the only key part, so each bound value lands in parms[0].
            var col = new Col("SHIPPED", sqlType, length, typeof(DateTime), precision: precision, scale: scale);
            var gen = Generator(new[] { col });
            var parms = NewParms();
            string Bind(DateTime value)
            {
                KeyQuery(gen, parms, "Equal", Key(new[] { col }, value), out _);
                var bound = ((SqlParameter)Ado.Get(parms[0], "Param")).Value;
                // A time column binds a TimeSpan, shown in the constant "c" format; the other
                // types bind a DateTime shown with seven fraction digits.
                return bound is TimeSpan t ? t.ToString("c") : ((DateTime)bound).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
            // Limits per type: date max is the last day at midnight; datetime2 at scale 2 keeps
            // .99 seconds; datetime stops at .997 and starts in 1753; time at scale 3 ends at
            // 23:59:59.999; the ordinary date passes through unchanged.
            Assert.Equal(new[] { max, min, other }, new[] { Bind(DateTime.MaxValue), Bind(DateTime.MinValue), Bind(new DateTime(2024, 2, 29, 13, 5, 9)) });
        }

        [Fact]
        public void SqlTimeConverterReadsAndWritesTheFieldTimeFormat()
        {
            // Under ISO the field's time text uses dots, so 13.05.09 is read as 13:05:09 and
            // written back the same way.
            var iso = (TypeConverter)Ado.New(Gen + "SqlTimeConverter", DateTimeFormat.ISO);
            Assert.Equal(new TimeSpan(13, 5, 9), iso.ConvertFrom("13.05.09"));
            Assert.Equal("13.05.09", iso.ConvertTo(new TimeSpan(13, 5, 9), typeof(string)));
            // A conversion to TimeSpan returns the value as it is.
            Assert.Equal(new TimeSpan(1, 2, 3), iso.ConvertTo(new TimeSpan(1, 2, 3), typeof(TimeSpan)));
            // A time column holds less than a day.
            var e = Assert.Throws<OverflowException>(() => iso.ConvertTo(TimeSpan.FromDays(1), typeof(string)));
            // One day or more does not fit the column and throws OverflowException with the value
            // in the message.
            Assert.Equal("The time value 1.00:00:00 is out of range.", e.Message);
        }

        [Fact]
        public void NullTypeConverterPassesItsTypeAndParsesText()
        {
            var dates = (TypeConverter)Ado.New("CYRIVO.DataGate.SqlServer.NullTypeConverter", typeof(DateTime));
            var times = (TypeConverter)Ado.New("CYRIVO.DataGate.SqlServer.NullTypeConverter", typeof(TimeSpan));
            var local = new DateTime(2024, 2, 29, 13, 5, 9, System.DateTimeKind.Local);
            // A DateTime passes through with its Kind kept; text is parsed to the converter's
            // type.
            Assert.Equal(System.DateTimeKind.Local, ((DateTime)dates.ConvertFrom(local)).Kind);
            Assert.Equal(new DateTime(2024, 2, 29), dates.ConvertFrom("2024-02-29"));
            Assert.Equal(new TimeSpan(13, 5, 9), times.ConvertTo(new TimeSpan(13, 5, 9), typeof(TimeSpan)));
        }

        // ---- Path and name helpers ----------------------------------------------------------

        static readonly Type PathHelper = Ado.T(Gen + "PathHelper");

        /// <summary>
        /// Cases: trailing blanks trimmed and *libl taken when no library is given; a bracketed
        /// owner may hold a slash; a colon in it comes back escaped; a ] with no [ stays in the
        /// name; old syntax splits owner at the dot; three parts or an empty object fail.
        /// </summary>
        [Theory]
        [InlineData("FILE  ", false, true, "*libl", "", "FILE")]
        [InlineData("A/FILE", false, true, "A", "", "FILE")]
        [InlineData("LIB/[o/x]tab", false, true, "LIB", "o/x", "tab")]
        [InlineData("LIB/[lib:usr]tab", false, true, "LIB", "lib\\:usr", "tab")]
        [InlineData("LIB/tab]x", false, true, "LIB", "", "tab]x")]
        [InlineData("LIB/own.tab", true, true, "LIB", "own", "tab")]
        [InlineData("LIB1/LIB2/FILE", false, false, null, null, null)]
        [InlineData("LIB/", false, false, null, null, null)]
        public void SplitSqlObjectPath(string path, bool oldSyntax, bool ok, string library, string owner, string obj)
        {
            // Argument order: path, out slots for library, owner and object, the default library,
            // then the old-syntax flag.
            var args = new object[] { path, null, null, null, "*libl", oldSyntax };
            Assert.Equal(ok, Ado.Call(PathHelper, "SplitSqlObjectPath", args));
            // The out slots are checked only when the split succeeds.
            if (ok) Assert.Equal(new object[] { library, owner, obj }, args.Skip(1).Take(3).ToArray());
        }

        [Fact]
        public void SplitSqlMemberPathNeedsLibraryFileAndMember()
        {
            // Four out slots, for library, owner, file and member; the owner comes back empty, not
            // null.
            var args = new object[] { "LIB/FILE/MBR", null, null, null, null, "*LIBL", false };
            Assert.True((bool)Ado.Call(PathHelper, "SplitSqlMemberPath", args));
            Assert.Equal(new object[] { "LIB", "", "FILE", "MBR" }, args.Skip(1).Take(4).ToArray());
            // A missing member part throws an invalid object name error instead of returning
            // false.
            Assert.Equal(dgErrorNumber.dgEmINVOBJNAME, Error(() => Ado.Call(PathHelper, "SplitSqlMemberPath", "LIB/FILE/", null, null, null, null, "*LIBL", false)));
        }

        [Theory]
        [InlineData("", "\"\"", "")]
        [InlineData("ORDERS", "\"ORDERS\"", "ORDERS")]
        [InlineData("[ORDERS]", "\"ORDERS\"", "ORDERS")]
        [InlineData("\"ORDERS\"", "\"ORDERS\"", "ORDERS")]
        public void BracketedQuotesANameOnce(string name, string bracketed, string unbracketed)
        {
            // Quotes are added once: a name already in brackets or double quotes is re-quoted with
            // double quotes, and an empty name gives a pair of quotes.
            Assert.Equal(bracketed, Ado.Call(PathHelper, "Bracketed", name));
            Assert.Equal(unbracketed, Ado.Call(PathHelper, "Unbracketed", name));
        }

        [Theory]
        [InlineData("srv.db.dbo.t.rest", "srv", "db", "dbo", "t")]
        [InlineData("[my.db].\"own er\".'t.x'", null, "my.db", "own er", "t.x")]
        [InlineData("a\\.b.c", null, null, "a\\.b", "c")]
        public void SqlObjectNameParsesUpToFourParts(string input, string server, string database, string owner, string obj)
        {
            // Parts fill from the right, so fewer than four leave the leading ones null; a fifth
            // part is ignored; brackets, double and single quotes hide dots, and a
            // backslash-escaped dot stays in its part.
            var name = SqlObjectName.Parse(input);
            Assert.Equal(new[] { server, database, owner, obj }, new[] { name.Server, name.Database, name.Owner, name.Object });
        }

        [Fact]
        public void SqlObjectNameRefusesTextAfterAQuotedPart()
        {
            // Text after a closing quote is refused; TryParse returns false and leaves a name
            // whose Object is null, while a null input throws even for TryParse.
            Assert.Throws<ArgumentException>(() => SqlObjectName.Parse("[a]x"));
            Assert.False(SqlObjectName.TryParse("[a]x", out var name));
            Assert.Null(name.Object);
            Assert.Throws<ArgumentNullException>(() => SqlObjectName.Parse(null));
            Assert.Throws<ArgumentNullException>(() => SqlObjectName.TryParse(null, out name));
        }

        // ---- Embedded scripts ---------------------------------------------------------------

        // Each script with the placeholders its callers fill: {n} format arguments (for the
        // templates, all that the callers pass) or @parameters bound by name.
        static readonly (string Name, int FormatArgs, string Placeholders)[] Scripts =
        {
            ("CreateLiblTableFmt", 1, "{0}"),
            ("CreatePrintFileTableFmt", 3, "{0} {1} {2}"),
            ("CursorClose", 2, "{0} {1}"),
            ("CursorFetch", 4, "{0} {1} {2} {3}"),
            ("CursorInsertUpdateDelete", 3, "{0} {1} {2}"),
            ("CursorOpen", 5, "{0} {1} {2} {3} {4}"),
            ("CursorReopen", 5, "{0} {1} {2} {3} {4}"),
            ("GetAppLockFmt", 0, "@LockName @LockMode @LockTimeout"),
            ("ReleaseAppLockFmt", 0, "@LockName"),
            ("DatabaseAttributes", 0, ""),
            ("DeprecatedUniqueIndexCols", 0, "@Table @Index"),
            ("EnumerateDatabase", 0, ""),
            ("EnumerateSql", 0, ""),
            ("FieldRefFields", 0, "@Database"),
            ("FileTypeAndId", 0, "@FileName @Schema"),
            ("FormatAttributes", 0, "@ObjId"),
            ("GetAttr", 0, "@Filename"),
            ("GetBaseObjects", 0, "@OwnerDotObject"),
            ("GetDataAreaDef", 0, "@OwnerOrDbo @Table"),
            ("GetDependentObjects", 0, "@Object"),
            ("GetFieldTextAndHeadings", 0, "@Object @OwnerOrDbo @TableOrView @UserOrSchema"),
            ("GetFileKeyAttr", 0, "@FileName"),
            ("GetFormatFields", 0, "@object @OwnerOrDbo"),
            ("GetObjectDates", 0, "@ObjectID"),
            ("GetPrimaryBase", 0, "@Join"),
            ("GetSystemValue", 0, "@Key"),
            ("GetViewDef", 0, "@OwnerOrDbo @View"),
            ("KeyAttributes", 0, "@MainTableObjId @IndexName"),
            ("MemberCount", 0, "@UFN"),
            ("MemberNames", 0, "@UFN"),
            ("ResolveLibl3", 0, "@LiblIn @ObjectName @OwnerName @QTempLibrary @QTempObject"),
            ("ResolveStarFirst", 0, "@UFN"),
            ("SetSystemValue", 0, "@Key @Value"),
        };

        /// <summary>
        /// The table above must list exactly the public static string properties of SqlScript, so a
        /// new script needs a row there too.
        /// </summary>
        [Fact]
        public void EveryScriptLoadsWithThePlaceholdersItsCallersFill()
        {
            var type = Ado.T(Gen + "SqlScript");
            var names = type.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(Scripts.Select(s => s.Name).OrderBy(n => n, StringComparer.Ordinal), names);
            foreach (var (name, formatArgs, placeholders) in Scripts)
            {
                var text = (string)type.GetProperty(name).GetValue(null);
                Assert.False(string.IsNullOrWhiteSpace(text), name);
                // Entries starting with { are format placeholders and those starting with @ are
                // parameters.
                var expected = placeholders.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The distinct {n} tokens found, sorted ordinally, must equal the listed ones in
                // list order; this holds for {0} to {9}, but a {10} would sort before {2}.
                Assert.Equal(expected.Where(p => p[0] == '{'), Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).Distinct().OrderBy(v => v, StringComparer.Ordinal));
                // The lookbehind skips @@ names and longer prefixes, and \b stops @Table from
                // matching inside @TableOrView.
                Assert.All(expected.Where(p => p[0] == '@'), p => Assert.Matches("(?<![@\\w])" + p + "\\b", text));
                // Formatting with x0, x1, ... throws FormatException if the text uses an index of
                // formatArgs or above, or holds a single unescaped brace.
                if (formatArgs > 0)
                    string.Format(CultureInfo.InvariantCulture, text, Enumerable.Range(0, formatArgs).Select(i => (object)("x" + i)).ToArray());
            }
        }
    }
}
