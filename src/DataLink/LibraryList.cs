/*
 * Reads and changes the library lists of the server job behind an AdgConnection. LibraryList sends
 * each request over the connection's current DataLink inside a Prepare/Complete pair. Init fetches
 * the current system and user lists together and caches them until Reset discards them, and each
 * call that changes the current list resets first. The configured system and user lists are
 * fetched or sent on every access instead. SyncLibraryList wraps any ILibraryList and runs each
 * member under one private lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace CYRIVO.DataGate.DataLink
{
    internal class LibraryList : CYRIVO.DataGate.Client.AutoCloseConnectionHandler, CYRIVO.DataGate.Client.ILibraryList
    {
        /// <summary>
        /// Cached entry objects, one per library name. These arrays are null until Init runs, and
        /// again after Reset or Dispose.
        /// </summary>
        CYRIVO.DataGate.Client.IAdgObject[] m_systemEntries;
        CYRIVO.DataGate.Client.IAdgObject[] m_userEntries;
        /// <summary>
        /// Cached library names in reply order, filled by Init along with the entry arrays.
        /// </summary>
        string[] m_systemPaths;
        string[] m_userPaths;

        /// <summary>
        /// Legacy array views: each read builds a new array from the matching IEnumerable property,
        /// so reading a current list may trigger a fetch.
        /// </summary>
        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string [] CurrentSystemLibs
        {
            get { return CurrentSystemLibraries.ToArray(); }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string [] CurrentUserLibs
        {
            get { return CurrentUserLibraries.ToArray(); }
            set { CurrentUserLibraries = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] SystemConfig
        {
            get { return SystemLibrariesConfig.ToArray(); }
            set { SystemLibrariesConfig = value; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] UserConfig
        {
            get { return UserLibrariesConfig.ToArray(); }
            set {UserLibrariesConfig=value; }
        }

        /// <summary>
        /// Takes the array by ref and clears the caller's field before disposing anything. It then
        /// clears each slot before disposing that slot's object, so no field or slot is left
        /// pointing at a disposed entry. Null slots are skipped.
        /// </summary>
        static void DisposeAdgObjects(ref CYRIVO.DataGate.Client.IAdgObject[] objects)
        {
            if (objects == null) return;
            var items = objects;
            objects = null;
            for(int i=0; i<items.Length; i++)
            {
                var it = items[i];
                items[i] = null;
                it?.Dispose();
            }
        }

        public LibraryList(CYRIVO.DataGate.Client.AdgConnection cn)
            : base(cn)
        {
            Reset();
        }

        /// <summary>
        /// Disposes the cached entries before the base handler is disposed.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            DisposeAdgObjects(ref m_systemEntries);
            DisposeAdgObjects(ref m_userEntries);
            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Clears all four caches so the next read through Init asks the server again.
        /// </summary>
        void Reset()
        {
            m_systemEntries = null;
            m_userEntries = null;
            m_systemPaths = null;
            m_userPaths = null;
        }

        /// <summary>
        /// Fetches both current lists in one GetFullLibl call, and only when neither entry array is
        /// cached. The reply holds the system count, then the position where the user names end,
        /// then the names. With 3 and 8 it reads 3 system names, then 8 - 3 = 5 user names.
        /// </summary>
        void Init()
        {
            if (m_systemEntries == null && m_userEntries == null)
            {
                try
                {
                    Prepare();
                    (Connection.SourceProvider as DataLinkSource).CurrentDataLink.CallInParms(
                        MsgID.GetFullLibl,
                        delegate (DataLink dl)
                        {
                            int sysLen = IntWrap.Get(dl);
                            int usrOffset = IntWrap.Get(dl);
                            m_systemPaths = new string[sysLen];
                            m_userPaths = new string[usrOffset - sysLen];
                            for (int i = 0; i < m_systemPaths.Length; i++)
                            {
                                m_systemPaths[i] = DgStringWrap.Get(dl);
                            }
                            for (int i = 0; i < m_userPaths.Length; i++)
                            {
                                m_userPaths[i] = DgStringWrap.Get(dl);
                            }
                            m_systemEntries = new CYRIVO.DataGate.Client.IAdgObject[m_systemPaths.Length];
                            m_userEntries = new CYRIVO.DataGate.Client.IAdgObject[m_userPaths.Length];
                            // One entry per library name, each obtained from GetDirectoryEntryEx
                            // with the path "/".
                            for (int i = 0; i < m_systemEntries.Length; i++)
                            {
                                m_systemEntries[i] = DataLinkObject.GetDirectoryEntryEx("/", Connection);
                            }
                            for (int i = 0; i < m_userEntries.Length; i++)
                            {
                                m_userEntries[i] = DataLinkObject.GetDirectoryEntryEx("/", Connection);
                            }
                        });
                }
                finally
                {
                    // Complete runs even when the call throws, so every Prepare above is paired.
                    Complete();
                }
            }
        }

        /// <summary>
        /// Calls the enumerator once per entry, in array order. A null array produces no calls.
        /// </summary>
        internal static void Enumerate(CYRIVO.DataGate.Client.IAdgObject[] entries, CYRIVO.DataGate.Client.AdgEnumerator enumerator)
        {
            if (entries != null)
            {
                foreach (CYRIVO.DataGate.Client.IAdgObject entry in entries)
                {
                    enumerator(entry);
                }
            }
        }

        #region ILibraryList Members

        public void EnumerateCurrentSystem(CYRIVO.DataGate.Client.AdgEnumerator enumerator)
        {
            Init();
            Enumerate(m_systemEntries, enumerator);
        }

        public void EnumerateCurrentUser(CYRIVO.DataGate.Client.AdgEnumerator enumerator)
        {
            Init();
            Enumerate(m_userEntries, enumerator);
        }

        /// <summary>
        /// The configured system list is read fresh on each get; the reply is a count followed by
        /// that many names.
        /// </summary>
        public IEnumerable<string> SystemLibrariesConfig
        {
            get
            {
                string[] retVal = Array.Empty<string>();
                try
                {
                    Prepare();
                    (Connection.SourceProvider as DataLinkSource).CurrentDataLink.CallInParms(MsgID.GetSystemLibl,
                        delegate (DataLink dl)
                        {
                            retVal = new string[IntWrap.Get(dl)];
                            for (int i = 0; i < retVal.Length; i++)
                            {
                                retVal[i] = DgStringWrap.Get(dl);
                            }
                        });
                }
                finally
                {
                    Complete();
                }
                return retVal;
            }
            set
            {
                try
                {
                    Prepare();
                    // A null value is sent as an empty list. The count goes out ahead of the
                    // names.
                    string[] libs = value == null ? Array.Empty<string>() : value.ToArray();
                    (Connection.SourceProvider as DataLinkSource).CurrentDataLink.CallOutParms(MsgID.SetSystemLibl,
                        delegate (DataLink dl)
                        {
                            IntWrap.Put(dl, libs.Length);
                            PathArrayWrap.Put(dl, libs);
                        });
                }
                finally { Complete(); }
            }

        }

        public IEnumerable<string> UserLibrariesConfig
        {
            get
            {
                string[] retVal = Array.Empty<string>();
                try
                {
                    Prepare();
                    var source = Connection.SourceProvider as DataLinkSource;
                    source.CurrentDataLink.CallInParms(MsgID.GetUserLibl,
                        delegate (DataLink dl)
                        {
                            retVal = new string[IntWrap.Get(dl)];
                            for (int i = 0; i < retVal.Length; i++)
                            {
                                retVal[i] = DgStringWrap.Get(dl);
                            }
                        });
                }
                finally
                {
                    Complete();
                }
                return retVal;
            }
            set
            {
                try
                {
                    Prepare();
                    // A null user list is rejected with dgEINVARG, unlike in the system setter.
                    // The throw sits inside the try, so Complete still follows Prepare.
                    if (value == null)
                    {
                        throw new CYRIVO.DataGate.Common.dgException(CYRIVO.DataGate.Common.dgErrorNumber.dgEINVARG);
                    }
                    string[] libs = value.ToArray();
                    (Connection.SourceProvider as DataLinkSource).CurrentDataLink.CallOutParms(
                        MsgID.SetUserLibl,
                        delegate (DataLink dl)
                        {
                            IntWrap.Put(dl, libs.Length);
                            PathArrayWrap.Put(dl, libs);
                        });
                }
                finally
                {
                    Complete();
                }
            }
        }

        /// <summary>
        /// Runs Init and returns the cached path array itself, not a copy.
        /// </summary>
        public IEnumerable<string> CurrentSystemLibraries
        {
            get
            {
                Init();
                return m_systemPaths;
            }
        }

        /// <summary>
        /// Sends usrLibl as the new current user list over ChangeLibl and does not call Prepare or
        /// Complete itself; the setter below wraps it. Peers older than PV101_253_120 get at most
        /// 25 names. With 30 names, the first 25 are sent and dgEdbNOTALLLIBL is thrown only after
        /// the call, so the server keeps the shortened list while the caller still sees the error.
        /// </summary>
        internal static void SetCurrentUserLibs(string[] usrLibl, DataLinkSource dlsrc)
        {
            string[] newLibs = usrLibl;
            bool pleaseThrow = false;
            if (dlsrc.CurrentDataLink.PeerVersion < ProtoLevel.PV101_253_120 && usrLibl.Length > 25)
            {
                newLibs = new string[25];
                Array.Copy(usrLibl, newLibs, 25);
                pleaseThrow = true;
            }
            dlsrc.CurrentDataLink.CallOutParms(MsgID.ChangeLibl,
                        delegate (DataLink dl)
                        {
                            IntWrap.Put(dl, newLibs.Length);
                            PathArrayWrap.Put(dl, newLibs);
                        });
            if (pleaseThrow)
            {
                throw new CYRIVO.DataGate.Common.dgException(CYRIVO.DataGate.Common.dgErrorNumber.dgEdbNOTALLLIBL);
            }
        }

        public IEnumerable<string> CurrentUserLibraries
        {
            get
            {
                Init();
                return m_userPaths;
            }
            set
            {
                // Resets before the call so a later read fetches the changed list. A null value
                // becomes an empty list.
                Reset();
                try
                {
                    Prepare();
                    var source = Connection.SourceProvider as DataLinkSource;
                    SetCurrentUserLibs(value == null ? Array.Empty<string>() : value.ToArray(), source);
                }
                finally
                {
                    Complete();
                }
            }
        }

        /// <summary>
        /// Resets the cache, then sends path, pos as an int, and refLib, in that order.
        /// </summary>
        public void AddEntry(string path, CYRIVO.DataGate.Client.LiblPosition pos, string refLib)
        {
            Reset();
            try
            {
                Prepare();
                (Connection.SourceProvider as DataLinkSource).CurrentDataLink.CallOutParms(
                    MsgID.AddLiblEntry, delegate (DataLink dl)
                {
                    PathWrap.Put(dl, path);
                    IntWrap.Put(dl, (int)pos);
                    PathWrap.Put(dl, refLib);
                });
            }
            finally
            {
                Complete();
            }
        }

        public void RemoveEntry(string path)
        {
            // Resets first for the same reason as AddEntry. The request body is the single path
            // written by PathWrap.
            Reset();
            try
            {
                Prepare();
                (Connection.SourceProvider as DataLinkSource).CurrentDataLink.CallOutParms(
                    MsgID.RemoveLiblEntry,
                    new PathWrap(path).Write);
            }
            finally
            {
                Complete();
            }
        }
        #endregion
    }

    /// <summary>
    /// Serializes every call to the wrapped list under one lock. The lock covers only the call
    /// itself: a sequence returned by a getter is enumerated after the lock is released.
    /// </summary>
    internal class SyncLibraryList : CYRIVO.DataGate.Client.ILibraryList
    {
        private readonly object m_myLock = new object();
        readonly CYRIVO.DataGate.Client.ILibraryList m_myLibl;

        /// <summary>
        /// These legacy array views go through the locked properties, so each one takes the lock
        /// once.
        /// </summary>
        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] CurrentSystemLibs
        {
            get { return CurrentSystemLibraries.ToArray(); }
        }

        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] CurrentUserLibs
        {
            get { return CurrentUserLibraries.ToArray(); }
            set { CurrentUserLibraries = value; }
        }

        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] SystemConfig
        {
            get { return SystemLibrariesConfig.ToArray(); }
            set { SystemLibrariesConfig = value; }
        }

        [Obsolete, DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] UserConfig
        {
            get { return UserLibrariesConfig.ToArray(); }
            set { UserLibrariesConfig = value; }
        }

        public SyncLibraryList(CYRIVO.DataGate.Client.ILibraryList ll)
        {
            m_myLibl = ll;
        }

        #region ILibraryList Members

        public void EnumerateCurrentSystem(CYRIVO.DataGate.Client.AdgEnumerator enumerator)
        {
            lock (m_myLock)
            {
                m_myLibl.EnumerateCurrentSystem(enumerator);
            }
        }

        public void EnumerateCurrentUser(CYRIVO.DataGate.Client.AdgEnumerator enumerator)
        {
            lock (m_myLock)
            {
                m_myLibl.EnumerateCurrentUser(enumerator);
            }
        }


        public IEnumerable<string> CurrentSystemLibraries
        {
            get { lock (m_myLock) { return m_myLibl.CurrentSystemLibraries; } }
        }

        public IEnumerable<string> CurrentUserLibraries
        {
            get { lock (m_myLock) { return m_myLibl.CurrentUserLibraries; } }
            set { lock (m_myLock) { m_myLibl.CurrentUserLibraries = value; } }
        }

        public IEnumerable<string> SystemLibrariesConfig
        {
            get { lock (m_myLock) { return m_myLibl.SystemLibrariesConfig; } }
            set { lock (m_myLock) { m_myLibl.SystemLibrariesConfig = value; } }
        }

        public IEnumerable<string> UserLibrariesConfig
        {
            get { lock (m_myLock) { return m_myLibl.UserLibrariesConfig; } }
            set { lock (m_myLock) { m_myLibl.UserLibrariesConfig = value; } }
        }

        public void AddEntry(string path, CYRIVO.DataGate.Client.LiblPosition pos, string refLib)
        {
            lock (m_myLock) { m_myLibl.AddEntry(path, pos, refLib); }
        }

        public void RemoveEntry(string path)
        {
            lock (m_myLock) { m_myLibl.RemoveEntry(path); }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the wrapped list under the same lock, so disposal cannot overlap a call made
        /// through this wrapper.
        /// </summary>
        public void Dispose()
        {
            lock (m_myLock) { m_myLibl.Dispose(); }
        }

        #endregion
    }
}
