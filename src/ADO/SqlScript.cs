/*
 * Supplies SQL script text embedded as resources in this assembly, each exposed as a static
 * property that loads its resource by name on first use. Loaded text is cached behind weak
 * references, so the garbage collector may reclaim a script no caller holds, and the next access
 * reads the resource again. A lock makes loads that miss the cache run one thread at a time, while
 * cache hits skip the lock entirely.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlScript
    {
        /// <summary>
        /// Guards the load path so two threads missing the cache together do not both read the same
        /// stream.
        /// </summary>
        private static readonly object s_locker = new object();
        /// <summary>
        /// Maps a script base name to weakly held text; an entry can remain with a collected
        /// target, which Get treats as a miss.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WeakReference<string>> s_scripts = new ConcurrentDictionary<string, WeakReference<string>>();

        /// <summary>
        /// Double-checked lookup: a lock-free attempt first, then a second attempt under the lock,
        /// because another thread may have loaded the script while this one waited. The local s
        /// holds the text strongly until it is returned, so the new cache entry cannot be collected
        /// before the caller gets it.
        /// </summary>
        private static string Get(string scriptBase)
        {
            string s;
            WeakReference<string> wr;
            if (!s_scripts.TryGetValue(scriptBase, out wr) || !wr.TryGetTarget(out s))
            {
                lock (s_locker)
                {
                    if (!s_scripts.TryGetValue(scriptBase, out wr) || !wr.TryGetTarget(out s))
                    {
                        var assembly = typeof(SqlScript).Assembly;
                        // The base name must match the embedded resource name exactly, including
                        // case. Otherwise GetManifestResourceStream returns null and the
                        // StreamReader constructor throws ArgumentNullException.
                        var resourceName = "CYRIVO.DataGate.Client.Resources." + scriptBase + ".sql";
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        using (var reader = new StreamReader(stream))
                        {
                            s = reader.ReadToEnd();
                        }
                        // Replaces any entry whose target was collected.
                        s_scripts[scriptBase] = new WeakReference<string>(s);
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Always the invariant culture, whatever the machine's regional settings are.
        /// </summary>
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// Each property passes a literal base name to Get. The literal, not the property name,
        /// must match the resource, and a mismatch only shows up when the property is first read.
        /// </summary>
        public static string CreateLiblTableFmt
        {
            get
            {
                return Get("CreateLiblTableFmt");
            }
        }

        public static string CreatePrintFileTableFmt
        {
            get
            {
                return Get("CreatePrintFileTableFmt");
            }
        }

        public static string CursorClose
        {
            get
            {
                return Get("CursorClose");
            }
        }

        public static string CursorFetch
        {
            get
            {
                return Get("CursorFetch");
            }
        }

        public static string CursorInsertUpdateDelete
        {
            get
            {
                return Get("CursorInsertUpdateDelete");
            }
        }

        public static string CursorOpen
        {
            get
            {
                return Get("CursorOpen");
            }
        }

        public static string CursorReopen
        {
            get
            {
                return Get("CursorReopen");
            }
        }

        public static string DatabaseAttributes
        {
            get {
                return Get("DatabaseAttributes");
            }
        }

        public static string DeprecatedUniqueIndexCols
        {
            get {
                return Get("DeprecatedUniqueIndexCols");
            }
        }

        public static string EnumerateDatabase
        {
            get {
                return Get("EnumerateDatabase");
            }
        }

        public static string EnumerateSql
        {
            get {
                return Get("EnumerateSql");
            }
        }

        public static string FieldRefFields
        {
            get {
                return Get("FieldRefFields");
            }
        }

        public static string FileTypeAndId
        {
            get {
                return Get("FileTypeAndId");
            }
        }

        public static string FormatAttributes
        {
            get {
                return Get("FormatAttributes");
            }
        }

        public static string GetAppLockFmt
        {
            get {
                return Get("GetAppLockFmt");
            }
        }

        public static string GetAttr
        {
            get {
                return Get("GetAttr");
            }
        }

        public static string GetBaseObjects
        {
            get {
                return Get("GetBaseObjects");
            }
        }

        public static string GetDataAreaDef
        {
            get {
                return Get("GetDataAreaDef");
            }
        }

        public static string GetDependentObjects
        {
            get {
                return Get("GetDependentObjects");
            }
        }

        public static string GetFieldTextAndHeadings
        {
            get {
                return Get("GetFieldTextAndHeadings");
            }
        }

        public static string GetFileKeyAttr
        {
            get {
                return Get("GetFileKeyAttr");
            }
        }

        public static string GetFormatFields
        {
            get {
                return Get("GetFormatFields");
            }
        }

        public static string GetObjectDates
        {
            get {
                return Get("GetObjectDates");
            }
        }

        public static string GetPrimaryBase
        {
            get {
                return Get("GetPrimaryBase");
            }
        }

        public static string GetSystemValue
        {
            get {
                return Get("GetSystemValue");
            }
        }

        public static string GetViewDef
        {
            get {
                return Get("GetViewDef");
            }
        }

        public static string KeyAttributes
        {
            get {
                return Get("KeyAttributes");
            }
        }

        public static string MemberCount
        {
            get {
                return Get("MemberCount");
            }
        }

        public static string MemberNames
        {
            get {
                return Get("MemberNames");
            }
        }

        public static string ReleaseAppLockFmt
        {
            get {
                return Get("ReleaseAppLockFmt");
            }
        }

        public static string ResolveLibl3
        {
            get {
                return Get("ResolveLibl3");
            }
        }

        public static string ResolveStarFirst
        {
            get {
                return Get("ResolveStarFirst");
            }
        }

        public static string SetSystemValue
        {
            get {
                return Get("SetSystemValue");
            }
        }
    }
}
