using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.ADO
{
    // The CYRIVO_LibL is modeled to be able to maintain 3 types of libl lists: system, user, and qtemp
    // The qtemp support is minimal, we are retaining the semantics from the CYRIVO_SysVal version for backward compat.
    // More types could be added to this infrastructure if we need to in the future.

    internal class SqlLibl : SqlSysObject, ILibraryList, IDisposable
    {
        private enum LibraryType : int
        {
            System = 83,
            User   = 85,
            QTemp  = 81,
            Multimember = 77
        }

        // This is where CYRIVO_LibL will be.  CYRIVO_LibL are very special purposed objects.  They are not a true table
        //  in the same way that Orders would be.  They cannot be edited (selected/update/delete).  Because of that
        //  we are going to store them in master, preventing users from editing the system tables accidentally.
        private const string LiblDatabaseName = "master";
        private const string LiblTableOwner   = "dbo";
        private const string LiblTableName    = "CYRIVO_LibL";

        private static readonly IDictionary<LibraryType, Int32> s_maxLibs = new Dictionary<LibraryType, Int32> {
            { LibraryType.System, 15 },
            { LibraryType.User,   250 },
            { LibraryType.QTemp,  1 },
            { LibraryType.Multimember, 1 }
        };

        /// <summary>
        /// Whatever the source, the object always points at the dbo.CYRIVO_LibL table in master.
        /// </summary>
        public SqlLibl(AdgConnection source, IDbTransaction transaction = null)
            : base(source, "(library list)", transaction) {
            DatabaseName = LiblDatabaseName;
            OwnerName =  LiblTableOwner;
            ObjectName = LiblTableName;
        }

        IEnumerable<string> ILibraryList.SystemLibrariesConfig {
            get {
                // A new SqlSysVal is created and disposed on every get or set, so no state is kept
                // between calls.
                using (SqlSysVal vs = new SqlSysVal(Connection, Transaction))
                    return vs.SystemLibraryList;
            }
            set {
                using (SqlSysVal vs = new SqlSysVal(Connection, Transaction))
                    vs.SystemLibraryList = value;
            }
        }

        IEnumerable<string> ILibraryList.UserLibrariesConfig {
            get {
                using (SqlSysVal vs = new SqlSysVal(Connection, Transaction))
                    return vs.UserLibraryList;
            }
            set {
                using (SqlSysVal vs = new SqlSysVal(Connection, Transaction))
                    vs.UserLibraryList = value;
            }
        }

        private IEnumerable<string> GetCsvLibs(string libStr, Int32 cSkip = 0) {
            IEnumerable<string> libs = libStr.Split(',').Skip(cSkip);

            // Splitting an empty string yields one empty element. Without this check an empty list
            // would come back as a single blank name.
            if (libs.Count() == 1 && String.IsNullOrEmpty(libs.First()))
                return Enumerable.Empty<string>();

            return libs;
        }

        // This is the old common code to get the current lists
        // Mostly used to propagate libl to jobs (spawn and submit)
        public IEnumerable<string> CurrentSystemLibraries {
            get {
                return UseConnection(cn => {
                    Int32 cSys;
                    string libs = SqlSource.FromConnection(cn).GetCurrentLibl(out cSys);

                    // The current list puts system libraries first, followed by user libraries.
                    // For "A,B,C,D" with cSys 2, the system libraries are A,B and the user
                    // libraries are C,D.
                    if (cSys > 0)
                        return GetCsvLibs(libs).Take(cSys);
                    else
                        return Enumerable.Empty<string>();
                });
            }
        }

        public IEnumerable<string> CurrentUserLibraries {
            get {
                return UseConnection(cn => {
                    Int32 cSys;
                    string libs = SqlSource.FromConnection(cn).GetCurrentLibl(out cSys);

                    // An empty string with cSys 0 would also give an empty result through
                    // GetCsvLibs. This test skips that work.
                    if (!String.IsNullOrEmpty(libs))
                        return GetCsvLibs(libs, cSys);

                    return Enumerable.Empty<string>();
                });
            }
            set {
                UseConnection(cn => SqlSource.FromConnection(cn).ChangeCurrentLibl(value.ToArray()));
            }
        }

        [Obsolete]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] CurrentSystemLibs { get { return CurrentSystemLibraries.ToArray(); } }

        [Obsolete]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] CurrentUserLibs {
            get { return CurrentUserLibraries.ToArray(); }
            set { CurrentUserLibraries = value; }
        }

        private IEnumerable<string> GetListRaw(LibraryType type) {
            // The enum value is cast to a single character, and that character is the code stored
            // in the LibType column.
            string typeStr = new string((char)type, 1);

            string cmdText = "select LiblName from " + PathHelper.Bracketed(LiblDatabaseName)
                           + ".." + PathHelper.Bracketed(LiblTableName) + " where (LibType = '"
                           + typeStr + "') order by LibSequence";

            ObjectCommand cmd = new ObjectCommand(this, cmdText);

            try {
                return cmd.ExecFunction(rdr => {
                    // The capacity is the sum of all maxima, 15 + 250 + 1 + 1 = 267, whichever
                    // type is read.
                    List<string> libs = new List<string>(s_maxLibs.Values.Sum());

                    while (rdr.Read()) {
                        libs.Add(Convert.ToString(rdr[0], CultureInfo.InvariantCulture));
                    }

                    return libs;
                });
            } catch (Exception ex) {
                // When the table has never been created (error 208), reading any type yields an
                // empty list rather than failing.
                if (ex.HasSqlErrorCode(208))
                    return Enumerable.Empty<string>();
                else
                    throw;
            }
        }

        private IEnumerable<string> GetList(LibraryType type) {
            try {
                return GetListRaw(type);
            } catch (Exception ex) {
                throw ex.GetErrorFromSqlClient();
            }
        }

        private void CreateTableAndSetLibs(LibraryType type, IEnumerable<string> libs) {
            string cmdText = String.Format(SqlScript.Culture, SqlScript.CreateLiblTableFmt, LiblTableName);

            SqlTransaction t = null;

            // We only create a transaction if we were NOT invoked from a transaction
            // If we're being called from a transaction, let the caller handle creation
            if (Transaction == null)
                t = SqlSession.BeginTransaction("CYRIVO Set System Value for Libl");

            // A using statement with a null t is legal in C# and disposes nothing. The command
            // then runs under the connection's own Transaction.
            using (t) {
                try {
                    ObjectCommand cmd = new ObjectCommand(this, cmdText);
                    if (t != null)
                        cmd.Transaction = t;

                    cmd.ExecNonQuery();

                    // isRetry is true here so that a missing table after the create statement
                    // raises an error instead of calling back into this method.
                    SetListImpl(type, libs, true, t);

                    if (t != null)
                        t.Commit();
                } catch {
                    if (t != null)
                        t.Rollback();

                    throw;
                }
            }
        }

        // Sets the library list in the CYRIVO_LibL table
        // type       : types of Library list
        // libs       : libraries to set
        //              The library name is trimmed of whitespaces before being set.
        // isRetry    : lets us know if we're retrying because the first time around the LibL table
        //              didn't exist
        // callerTransaction : the external transaction under which this set is to take place
        private void SetListImpl(LibraryType type, IEnumerable<string> libs, bool isRetry,
            SqlTransaction callerTransaction = null) {

            if (libs == null)
                libs = Enumerable.Empty<string>();

            Int32 cMax;
            if (!s_maxLibs.TryGetValue(type, out cMax))
                throw new dgException(dgErrorNumber.dgEdbNOLIBL);

            String typeStr = new string((char)type, 1);

            StringBuilder sb = new StringBuilder();

            // The delete and the inserts are sent as one batch, so a reader sees either the old
            // rows of this type or the new ones, never a mix, when a transaction is in effect.
            sb.Append("DELETE FROM master..CYRIVO_LibL where (LibType = '" + typeStr + "'); ");

            Int32 libSeq = 0;
            Int32 emptyLibs = 0;
            foreach (string lib in libs) {
                // A comma is rejected because the current list is carried as one comma-separated
                // string, and an embedded comma would split one name into two.
                if (lib == null || lib.ContainsOrdinal(','))
                    throw new dgException(dgErrorNumber.dgEINVARG);

                string libName = lib.Trim('/', '\\', ' ');
                if (String.IsNullOrEmpty(libName)) {
                    emptyLibs++;
                } else {
                    // Single quotes are doubled because the name goes straight into the SQL text.
                    // LibSequence starts at 0 and keeps the insertion order that GetListRaw sorts
                    // by.
                    sb.Append("INSERT master..CYRIVO_LibL VALUES " + String.Format("('{0}','{1}', {2});  ",
                                            libName.Replace("'", "''"), typeStr, libSeq++));

                    // Once cMax non-empty names are queued, the remaining input is ignored. Blank
                    // names do not advance libSeq and do not count toward the cap.
                    if (libSeq >= cMax)
                        break;
                }
            }

            SqlTransaction t = null;

            // We only create a transaction if we were NOT invoked from a transaction
            // If we're being called from a transaction, let the caller handle creation
            if (Transaction == null && callerTransaction == null) {
                t = SqlSession.BeginTransaction("CYRIVO Set System Value for Libl");
                callerTransaction = t;
            }

            using (t) {
                try {
                    ObjectCommand cmd = new ObjectCommand(this, sb.ToString());
                    if (callerTransaction != null)
                        cmd.Transaction = callerTransaction;

                    cmd.ExecNonQuery();

                    if (t != null)
                        t.Commit();
                } catch (Exception ex) {
                    if (t != null)
                        t.Rollback();

                    // SQL error 208 means the table does not exist. The first attempt creates it
                    // and writes the list once more with isRetry true. A second 208 becomes
                    // dgEdbNOLIBL instead of another create, so the retry cannot loop.
                    if (ex.HasSqlErrorCode(208)) {
                        if (isRetry) {
                            throw new dgException(dgErrorNumber.dgEdbNOLIBL);
                        } else {
                            // The rollback above has already run, so the create and the insert run
                            // under a new transaction of their own, or under the connection's
                            // Transaction when one is set.
                            CreateTableAndSetLibs(type, libs);
                            return;
                        }
                    } else
                        throw;
                }
            }

            // This check runs only after the rows are written, so the first cMax names are already
            // stored when the error is raised. For example, 20 non-empty names of System type
            // store 15 rows and then throw, because 15 < 20. The libs sequence is enumerated a
            // second time here.
            if (cMax < libs.Count(l => l == null || !String.IsNullOrEmpty(l.Trim('/', '\\', ' '))))
                throw new dgException(dgErrorNumber.dgEdbNOTALLLIBL);
        }

        private void SetList(LibraryType type, IEnumerable<string> libs) {
            try {
                SetListImpl(type, libs, false);
            } catch (Exception ex) {
                throw ex.GetErrorFromSqlClient();
            }
        }

        // refStrAsFound if true holds the string that was actually matched the refStr
        // if refStr is "c:" and the collections contains "C:" as an item, refStrAsFound will be
        // "C:" as that was the value in the strings collection, not "c:" which was provided in
        // refStr
        private static Boolean GetBeforeAndAfter(IEnumerable<string> strings, string refStr,
            out string refStrAsFound, out IEnumerable<string> before, out IEnumerable<string> after) {
            // The first entry that matches case-insensitively is the split point. The before and
            // after sequences stay lazy and are evaluated again each time they are enumerated.
            before = strings.TakeWhile(l => !String.Equals(refStr, l,
                StringComparison.OrdinalIgnoreCase));

            Int32 cBefore = before.Count();
            if (cBefore < strings.Count()) {
                after = strings.Skip(cBefore);
                // cBefore < strings.Count() guarantees that the matched item is still present at
                // this point.
                Debug.Assert(after.Count() > 0);
                refStrAsFound = after.First();
                after = after.Skip(1);
                return true;
            }

            after = null;
            refStrAsFound = null;
            return false;
        }


        [Obsolete]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] SystemConfig {
            get { return ((ILibraryList) this).SystemLibrariesConfig.ToArray(); }
            set { ((ILibraryList) this).SystemLibrariesConfig = value; }
        }

        [Obsolete]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] UserConfig {
            get { return ((ILibraryList) this).UserLibrariesConfig.ToArray(); }
            set { ((ILibraryList) this).UserLibrariesConfig = value; }
        }


        public void AddEntry(string lib, LiblPosition pos, string refLib) {

            if (String.IsNullOrEmpty(lib) || lib.ContainsOrdinal(','))
                throw new dgException(dgErrorNumber.dgEaINVARG);

            // allow spacing
            if (String.IsNullOrEmpty( lib = lib.Trim('/', '\\', ' ')))
                throw new dgException(dgErrorNumber.dgEaINVARG);

            UseConnection(cn => {
                SqlSource s = SqlSource.FromConnection(cn);

                Int32 cSys;
                string libs = s.GetCurrentLibl(out cSys);

                if (pos == LiblPosition.System) {
                    // 15 matches the System maximum in s_maxLibs. New system entries are only ever
                    // prepended.
                    if (cSys >= 15)
                        throw new dgException(dgErrorNumber.dgEdbMAXLIBL);
                    else
                        s.PrependSysLibl(lib);
                    return;
                }

                // From here on only the user part of the list is edited. The system part is passed
                // over through cSys.
                IEnumerable<string> newLibs = GetCsvLibs(libs, cSys);

                IEnumerable<string> newAmendedList = newLibs;

                IEnumerable<string> stringsBefore;
                IEnumerable<string> stringsAfter;

                switch (pos) {
                case LiblPosition.Last:
                    newAmendedList = newLibs.Concat(new[] { lib });
                    break;

                case LiblPosition.First:
                    newAmendedList = (new[] { lib }).Concat(newLibs);
                    break;

                case LiblPosition.Before:
                case LiblPosition.After:
                case LiblPosition.Replace:
                    if (String.IsNullOrEmpty(refLib))
                        throw new dgException(dgErrorNumber.dgEINVARG);

                    refLib = refLib.Trim('/', '\\', ' ');

                    // refLib is overwritten with the casing found in the list, so the reinserted
                    // reference keeps its stored spelling.
                    if (!GetBeforeAndAfter(newLibs, refLib, out refLib,
                        out stringsBefore, out stringsAfter)) {
                        throw new dgException(dgErrorNumber.dgEdbNOTINLIBL);
                    }

                    switch (pos) {
                    case LiblPosition.Replace:
                        // Replace leaves refLib out, so the matched entry is dropped in favour of
                        // lib.
                        newAmendedList = (new string[] { lib });
                        break;

                    case LiblPosition.Before:
                        newAmendedList = (new string[] { lib, refLib });
                        break;

                    case LiblPosition.After:
                        newAmendedList = (new string[] { refLib, lib });
                        break;
                    }

                    // Only the first match is affected. Later duplicates of refLib stay in
                    // stringsAfter.
                    newAmendedList = (stringsBefore.Concat(newAmendedList)).Concat(stringsAfter);
                    break;

                default:
                    throw new dgException(dgErrorNumber.dgEINVARG);
                }

                // ToArray runs the lazy sequences here, while the connection is still in use.
                s.ChangeCurrentLibl(newAmendedList.ToArray());
            });
        }
        public void RemoveEntry(String lib) {
            if (String.IsNullOrEmpty(lib) || lib.ContainsOrdinal(','))
                throw new dgException(dgErrorNumber.dgEaINVARG);

            // allow spacing
            if (String.IsNullOrEmpty(lib = lib.Trim('/', '\\', ' ')))
                throw new dgException(dgErrorNumber.dgEaINVARG);

            UseConnection(cn => {
                SqlSource s = SqlSource.FromConnection(cn);

                Int32 cSys;
                string libs = s.GetCurrentLibl(out cSys);

                IEnumerable<string> stringsBefore;
                IEnumerable<string> stringsAfter;
                // Only the first case-insensitive match is removed.
                if (!GetBeforeAndAfter(GetCsvLibs(libs, cSys), lib, out lib,
                    out stringsBefore, out stringsAfter)) {
                    throw new dgException(dgErrorNumber.dgEdbNOTINLIBL);
                }

                s.ChangeCurrentLibl(stringsBefore.Concat(stringsAfter).ToArray());
            });
        }

        public void EnumerateCurrentSystem(AdgEnumerator enumerator) {
            foreach (var lib in this.CurrentSystemLibraries)
                enumerator(AdgFactory.NewDirectory(this.Connection, lib));
        }

        public void EnumerateCurrentUser(AdgEnumerator enumerator) {
            foreach (var lib in this.CurrentUserLibraries)
                enumerator(AdgFactory.NewDirectory(this.Connection, lib));
        }

        // These two things are here to preserve old behavior (having a file configure the libl lists)
        // Essentially if the library list is set via the .Net API, AND this config exists then the
        // setting via the .Net API will be thwarted.
        // CheckLibLSettings was pulled apart into these two methods and other programmatic pieces of
        // infrastructure were put in place.
        internal static Boolean GetCyrivoLiblMultiMemberConfig(SqlObject obj) {
            using (SqlLibl libl = new SqlLibl(obj.Connection, obj.Transaction))
                return libl.UseConnection(cn => {
                    var config = libl.GetList(LibraryType.Multimember);
                    // Only the first row counts, and it is compared case-sensitively to the
                    // literal.
                    return config != null && config.Any() &&
                        "SUPORTSMULTIMEMBER".Equals(config.First(), StringComparison.Ordinal);
                });
        }

        // Get the last QTemp entry of the CYRIVO_LibL for the qtemp support
        internal static String GetCyrivoLiblQtempConfig(SqlObject obj) {
            using (SqlLibl libl = new SqlLibl(obj.Connection, obj.Transaction))
                return libl.UseConnection(cn => libl.GetList(LibraryType.QTemp).LastOrDefault());
        }

        // JobLog, Spool files (and presumably pxfer) want either the *SYSLIBL or the *USRLIBL
        // associated with the .Net API to be transferred
        // getSystemLibl = true, then we get the SYSLIBL
        // getSystemLibl = false, then we get the USRLIBL
        internal static IEnumerable<string> GetCyrivoLiblLibraryList(SqlObject obj, bool getSystemLibl) {
            LibraryType liblType = getSystemLibl ? LibraryType.System : LibraryType.User;
            // The cap is the maximum for the requested list type.
            Int32 maxEntries = s_maxLibs[liblType];

            using (SqlLibl libl = new SqlLibl(obj.Connection, obj.Transaction))
                return libl.UseConnection(cn => libl.GetList(liblType).Take(maxEntries));
        }
    }
}
