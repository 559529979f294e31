/*
 * Moves values onto and off a DataLink through small wrap classes, each a Serializeable with a
 * Write and a matching Read. Static Put and Get helpers build a throwaway wrap for a single call.
 * PathArrayWrap, StringArrayWrap and AuthorityEntriesWrap write their elements with no count, so
 * the reading side must already know how many to expect. FixedLengthStringArray writes its own
 * count ahead of the strings. Directory builds its server requests from these wraps, brackets each
 * call with Prepare and Complete, and caches the subtype and remote path it learns.
 * FalseCharTranslator ties an Encoding to a DataLink for character translation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.DataLink {
    // *********************************************************
    //
    // Path array as a wrap
    class PathArrayWrap : Serializeable {
        
    	/// <summary>
    	/// Read overwrites the slots of this array in place, so its length alone fixes how many
    	/// paths are read from the link.
    	/// </summary>
    	readonly string[] m_aPaths;

        public PathArrayWrap(string[] aPaths) {
            m_aPaths = aPaths;
        }

        /// <summary>
        /// Sized form for reading: every slot starts null and Read fills one path per slot.
        /// </summary>
        public PathArrayWrap(int cPaths) {
            m_aPaths = new string[cPaths];
        }

        // *********************************************************
        //
        internal static void Put(DataLink dl, string[] aPaths) {
            new PathArrayWrap(aPaths).Write(dl);
        }

        // *********************************************************
        //
        public void Write(DataLink dataLink) {
            foreach (string path in m_aPaths) {
                // A null path goes out as an empty one, so the link always carries one PathWrap
                // per slot and the reader stays in step with the writer.
                new PathWrap(path ?? string.Empty).Write(dataLink);
            }
        }

        // *********************************************************
        //
        public void Read(DataLink dataLink) {
            // The loop count comes from the array, not from the link; writer and reader must agree
            // on the count beforehand, since none is read here.
            for (int index = 0; index < m_aPaths.Length; index++) {
                // A fresh PathWrap for each slot keeps the paths apart; its char Value is then
                // copied into a new string.
                PathWrap path = new PathWrap(string.Empty);
                path.Read(dataLink);

                m_aPaths[index] = new string(path.Value);
            }
        }
    }

    // *********************************************************
    //
    // Wrap class for a string
    class TextWrap : DgStringWrap {
        // *********************************************************
        //
        internal TextWrap(string text) : base(text, 49) { }

        // *********************************************************
        //
        // Put a string
        internal static void Put(DataLink dl, string text) {
            new TextWrap(text).Write(dl);
        }

        // *********************************************************
        //
        // Retrieve a string
        internal static string Get(DataLink dl) {
            // Reads into a wrap that starts empty and returns its text through ToString.
            var tWrap = new TextWrap(string.Empty);
            tWrap.Read(dl);
            return tWrap.ToString();
        }
    }

    // *********************************************************
    //
    // Wrap class for an Expression
    class ExpressionTextWrap : DgStringWrap {
        /// <summary>
        /// Same string wrapping as TextWrap, but passes 1999 to the base where TextWrap passes 49.
        /// </summary>
        internal ExpressionTextWrap(string text) : base(text, 1999) {}
    }

    // *********************************************************
    //
    // wrap class for a byte
    class ByteWrap : Serializeable {
        /// <summary>
        /// The parameterless form starts at zero and is meant to be filled by Read.
        /// </summary>
        internal ByteWrap() : this(0) { }
        internal ByteWrap(byte val) { Value = val; }
        internal byte Value { get; private set; }

        public virtual void Read(DataLink dataLink) {
            // GetByte returns an int; the cast keeps only its low eight bits.
            Value = (byte) dataLink.GetByte();
        }

        public virtual void Write(DataLink dataLink) {
            dataLink.PutByte(Value);
        }


        // *********************************************************
        //
        internal static void Put(DataLink dl, byte byteVal) {
            new ByteWrap(byteVal).Write(dl);
        }

        // *********************************************************
        //
        internal static int Get(DataLink dl) {
            // Get widens the byte to int, so its result always lies in 0 to 255.
            ByteWrap bWrap = new ByteWrap();
            bWrap.Read(dl);
            return bWrap.Value;
        }
    }

    // *********************************************************
    //
    // Serialization wrap class for a byte array.
    class ByteArrayWrap : Serializeable {
        /// <summary>
        /// The wrap refers to the caller's buffer rather than owning one: Read fills m_val from
        /// m_offset for m_length bytes, and Write sends that same range.
        /// </summary>
        readonly byte[] m_val;
        readonly int m_offset;
        readonly int m_length;

        public ByteArrayWrap(byte[] val, int offset, int length) {
            m_val = val;
            m_offset = offset;
            m_length = length;
        }

        /// <summary>
        /// Whole-array form; val must not be null, because its Length is read here.
        /// </summary>
        public ByteArrayWrap(byte[] val) {
            m_val = val;
            m_offset = 0;
            m_length = val.Length;
        }

        public void Read(DataLink dataLink) {
            dataLink.GetBytes(m_val, m_offset, m_length);
        }

        public void Write(DataLink dataLink) {
            dataLink.PutBytes(m_val, m_offset, m_length);
        }
    }

    // *********************************************************
    //
    // wrap class for a short (Int16)
    class ShortWrap : Serializeable {
        internal ShortWrap() : this(0) { }
        internal ShortWrap(short val) { Value = val; }
        internal short Value { get; private set; }

        public void Read(DataLink dataLink) {
            // GetShort's result is cast to short, keeping its low sixteen bits.
            Value = (short) dataLink.GetShort();
        }

        public void Write(DataLink dataLink) {
            dataLink.PutShort(Value);
        }


        // *********************************************************
        //
        internal static void Put(DataLink dl, int shortVal) {
            // The int is narrowed to short before sending, so values outside -32768 to 32767 wrap
            // around; 40000 goes out as -25536.
            new ShortWrap((short)shortVal).Write(dl);
        }

        // *********************************************************
        //
        internal static int Get(DataLink dl) {
            // Get returns the short widened to int, with its sign kept.
            ShortWrap sWrap = new ShortWrap();
            sWrap.Read(dl);
            return sWrap.Value;
        }
    }

    // *********************************************************
    //
    // wrap class for a string array
    class StringArrayWrap : Serializeable {
        readonly string[] m_val;

        public StringArrayWrap(string[] val) { m_val = val; }

        /// <summary>
        /// Read fills the existing slots with one DgStringWrap string each, so the number read
        /// always equals m_val.Length.
        /// </summary>
        public virtual void Read(DataLink dataLink) {
            for (int i = 0; i < m_val.Length; i++) {
                m_val[i] = DgStringWrap.Get(dataLink);
            }
        }

        public virtual void Write(DataLink dataLink) {
            foreach (string s in m_val) {
                // Null elements go out as empty strings, which keeps one string per slot on the
                // link.
                DgStringWrap.Put(dataLink, s ?? string.Empty);
            }
        }

        /// <summary>
        /// Value exposes the same array that Read filled, not a copy.
        /// </summary>
        public IEnumerable<string> Value { get { return m_val; } }

        #region static (Put/Get)
        // *********************************************************
        //
        internal static void Put(DataLink dl, IEnumerable<string> val) {
            // ToArray walks the sequence once. No count is written, so the reader must pass the
            // same element count to Get.
            new StringArrayWrap(val.ToArray()).Write(dl);
        }

        // *********************************************************
        //
        internal static IEnumerable<string> Get(DataLink dl, int cElements) {
            // The array is sized by cElements, which therefore decides how many strings are read.
            var wrap = new StringArrayWrap(new string[cElements]);
            wrap.Read(dl);
            return wrap.Value;
        }
        #endregion
    }

    // *********************************************************
    //
    // wrap class for an AuthorityEntries array
    class AuthorityEntriesWrap : Serializeable {
        readonly AuthorityEntry[] m_val;

        public AuthorityEntriesWrap(AuthorityEntry[] val) { m_val = val; }

        /// <summary>
        /// Each entry is read as a group flag byte, then an authority type long, then the user name
        /// through PathWrap. A single PathWrap is reused, and each name is copied into a new
        /// string.
        /// </summary>
        public void Read(DataLink dataLink) {
            var sWrap = new PathWrap(string.Empty);
            for (int i = 0; i < m_val.Length; i++) {
                int isGrp = dataLink.GetByte();
                int authType = dataLink.GetLong();
                sWrap.Read(dataLink);

                // Any nonzero flag byte counts as a group account.
                m_val[i] = new AuthorityEntry(new string(sWrap.Value), 
                    (AuthorityTypes)authType, isGrp != 0);
            }
        }

        // *********************************************************
        //
        public void Write(DataLink dataLink) {
            foreach (AuthorityEntry ae in m_val) {
                // Fields are written in the order Read expects: the flag as 1 or 0, then the type
                // as a long, then the name.
                dataLink.PutByte(ae.IsGroupAccount ? 1 : 0);
                dataLink.PutLong((int) ae.AuthorityType);
               
                char[] chArray = ae.Username.ToCharArray();
                // The length sent counts the terminating zero as well; for "bob" the link gets 4,
                // then 3 characters and the zero. Read goes through PathWrap, which reads this same
                // layout.
                dataLink.PutLong(chArray.Length + 1);
                dataLink.PutChars(chArray, 0, chArray.Length);
                dataLink.PutChar('\0', true);
            }
        }

        #region static (Put/Get)
        // *********************************************************
        //
        internal static AuthorityEntry[] Get(DataLink dl) {
            // Get expects a long count ahead of the entries and sizes the array from it. Put
            // writes only the entries, so callers sending entries for Get must write the count
            // themselves.
            var aAuth = new AuthorityEntry[dl.GetLong()];
            new AuthorityEntriesWrap(aAuth).Read(dl);
            return aAuth;
        }

        // *********************************************************
        //
        internal static void Put(DataLink dl, AuthorityEntry[] aAuthEntries) {
            new AuthorityEntriesWrap(aAuthEntries).Write(dl);
        }
        #endregion
    }

    // *********************************************************
    //
    // wrap class for a login password
    class PasswordWrap : Serializeable {
        /// <summary>
        /// The password and its type are held as given; the wrap does not dispose the SecureString.
        /// </summary>
        readonly SecureString m_password;
        readonly PasswordType m_pwdType;


        public PasswordWrap(SecureString password, PasswordType pwdType) {
            m_password = password;
            m_pwdType = pwdType;
        }

        // *********************************************************
        //
        public static void GetCider(SecureString password, out SecureString ciderName) {
            // A null password is treated as empty. A new SecureString stands in for it and is
            // disposed when the using block ends; when a real password is passed the using
            // receives null and disposes nothing.
            IDisposable oldPwdNeedsDispose = null;
            if (password == null) {
                password = new SecureString();
                oldPwdNeedsDispose = password;
            }
            using (oldPwdNeedsDispose) {
                ciderName = new SecureString();
                // ciderName is initialised to the password's length before Cider fills it. The
                // caller owns the returned SecureString and must dispose it, as Write does.
                ciderName = Client.Common.SecureStringHelper.Init(ciderName, password.Length);

                Apples.Cider(ciderName, password, ciderName.Length);
            }
        }

        // *********************************************************
        //
        public void Read(DataLink dataLink) {
            // Passwords are write-only on the link; reading one throws NotSupportedException.
            throw new NotSupportedException();
        }

        // *********************************************************
        //
        public void Write(DataLink dataLink) {
            // Layout: the type as a byte, the password length as a long, then that many
            // characters. An empty password stops right after the length.
            dataLink.PutByte((int) m_pwdType);
            dataLink.PutLong((int) m_password.Length);
            if (m_password.Length < 1) return;

            SecureString ciderName;
            // The characters sent come from the Cider result, not from the password itself.
            GetCider(m_password, out ciderName);

            // Both the derived SecureString and its enumerator are disposed once sending ends,
            // even if a put throws.
            using (ciderName)
            using (var sse = new Client.Common.SecureStringEnumerable(ciderName)) {
                var enumerator = sse.GetEnumerator();
                // Every character except the last is sent with false and the last with true, the
                // same flag this file uses for a terminating zero. A three-character password
                // gives two calls with false and then one with true.
                for (int i = 0; i < m_password.Length - 1; i++) {
                    enumerator.MoveNext();
                    dataLink.PutChar(enumerator.Current, false);
                }

                enumerator.MoveNext();
                dataLink.PutChar(enumerator.Current, true);
            }
        }
    }

    // *********************************************************
    //
    // wrap class for an array of strings
    class FixedLengthStringArray : Serializeable {
        /// <summary>
        /// m_length is passed to each DgStringWrap on Write; Read does not use it.
        /// </summary>
        readonly int m_length;
        /// <summary>
        /// Chooses the width of the element count that is sent before the strings and read back
        /// before them.
        /// </summary>
        readonly ArrayCountType m_countType;

        public FixedLengthStringArray(char[][] aStrings, int cStringBytes, ArrayCountType countType) {
            Value = aStrings;
            m_length = cStringBytes;
            m_countType = countType;
        }

        public FixedLengthStringArray(int cStringBytes, int cStrings, ArrayCountType countType)
            : this(new char[cStrings][], cStringBytes, countType) { }

        /// <summary>
        /// Empty form for reading: Read replaces Value with an array sized by the count it gets
        /// from the link.
        /// </summary>
        public FixedLengthStringArray(int cStringBytes, ArrayCountType countType) 
            : this(cStringBytes, 0, countType) { }

        public char[][] Value { get; private set; }

        // *********************************************************
        //
        public void Write(DataLink dl) {
            // The element count goes first, in the width chosen by m_countType. A count type not
            // listed here writes no count at all.
            switch(m_countType) {
                case ArrayCountType.Byte:  dl.PutByte(Value.GetLength(0)); break;
                case ArrayCountType.Short: dl.PutShort(Value.GetLength(0)); break;
                case ArrayCountType.Long:  dl.PutLong(Value.GetLength(0)); break;
            }

            foreach (char[] s in Value) {
                // Null entries go out as empty char arrays, so every slot still sends one string.
                var wrap = new DgStringWrap(s ?? Array.Empty<char>(), m_length);
                wrap.Write(dl);
            }
        }

        // *********************************************************
        //
        public void Read(DataLink dl) {
            int cElements = 0;
            switch(m_countType) {
                // A count type not listed leaves cElements at zero, so Value becomes empty and no
                // strings are read.
                case ArrayCountType.Byte:  cElements = dl.GetByte(); break;
                case ArrayCountType.Short: cElements = dl.GetShort(); break;
                case ArrayCountType.Long:  cElements = dl.GetLong(); break;
            }

            Value = new char[cElements][];
            // One DgStringWrap is reused for every element, and each Value it yields is stored in
            // turn.
            var wrap = new DgStringWrap();
            for (int i = 0; i < Value.GetLength(0); i++) {
                wrap.Read(dl);
                Value[i] = wrap.Value;
            }
        }
    }

    // *********************************************************
    //
    // wrap class for an array of paths
    class DgPathArray : FixedLengthStringArray {
        /// <summary>
        /// Paths are a FixedLengthStringArray with 255 passed as the string length.
        /// </summary>
        public DgPathArray(char[][] paths, ArrayCountType countType) : 
            base(paths, 255, countType) {}

        public DgPathArray(int cPaths, ArrayCountType countType)
            : this(new char[cPaths][], countType) {}

        public DgPathArray(ArrayCountType countType)
            : this(0, countType) {}
    }

    // *********************************************************
    //
    // wrap class for a non-null terminated string/buffer
    class PersistStrWrap : Serializeable {
        /// <summary>
        /// Held chars may include zeros and trailing data; ToString trims at the first zero.
        /// </summary>
        char[] m_aChars;

        public PersistStrWrap() {
            m_aChars = Array.Empty<char>();
        }

        public PersistStrWrap(string initVal) {
            // A null initial value becomes an empty buffer, so Write then sends just a zero
            // length.
            m_aChars = initVal == null ? Array.Empty<char>() : initVal.ToCharArray();
        }

        // *********************************************************
        //
        public override string ToString() {
            var ret = new string(m_aChars);
            // The text ends at the first zero character: stored chars a, b, \0, c give "ab", and
            // with no zero the whole buffer is returned.
            int index = ret.IndexOfOrdinal('\0');
            if (index > -1) ret = ret.Remove(index);
            return ret;
        }

        // *********************************************************
        //
        public string Value {
            get { return ToString(); }
        }

        // *********************************************************
        //
        public void Write(DataLink dataLink) {
            // The length goes out as a long with no terminator after the chars, and when the
            // length is zero no chars follow.
            dataLink.PutLong(m_aChars.Length);
            if (m_aChars.Length != 0) dataLink.PutChars(m_aChars, 0, m_aChars.Length);
        }

        // *********************************************************
        //
        public void Read(DataLink dataLink) {
            // The buffer is sized by the long read first and then filled with exactly that many
            // chars.
            m_aChars = new char[dataLink.GetLong()];
            dataLink.GetChars(m_aChars, 0, m_aChars.Length);
        }
    }

    // *********************************************************
    //
    // wrap class for a DateTime
    class DateTimeWrap : Serializeable {
        public DateTimeWrap() : this(DateTime.MinValue) { }
        public DateTimeWrap(DateTime dt) { Value = dt; }
        public DateTime Value { get; private set; }


        // *********************************************************
        //
        internal static DateTime Get(DataLink dl) {
            var dWrap = new DateTimeWrap();
            dWrap.Read(dl);
            return dWrap.Value;
        }

        // *********************************************************
        //
        public void Write(DataLink dataLink) {
            // The year goes out as a short, then month, day, hour, minute and second as bytes.
            // Milliseconds and Kind are not sent, so a value with 500 ms comes back with 0 ms and
            // Kind Unspecified.
            dataLink.PutShort(Value.Year);
            dataLink.PutByte(Value.Month);
            dataLink.PutByte(Value.Day);
            dataLink.PutByte(Value.Hour);
            dataLink.PutByte(Value.Minute);
            dataLink.PutByte(Value.Second);
        }

        // *********************************************************
        //
        public void Read(DataLink dataLink) {
            // C# evaluates arguments left to right, which keeps these reads in the written order.
            // Values the DateTime constructor rejects make it throw ArgumentOutOfRangeException.
            Value = new DateTime(
                dataLink.GetShort(), 
                dataLink.GetByte(),
                dataLink.GetByte(),
                dataLink.GetByte(),
                dataLink.GetByte(),
                dataLink.GetByte());
        }
    }

    // *********************************************************
    //
    /// <summary>
    /// DataLink implementation of the Directory class
    /// </summary>
    class Directory : DataLinkObject, IDirectory {
        /// <summary>
        /// m_helper handles the item list, enumeration and XML; m_subType and m_remotePathName
        /// cache answers from the server.
        /// </summary>
        readonly DirectoryHelper<Directory> m_helper;
        AdgSubTypes m_subType;
        string m_remotePathName;

        // *********************************************************
        //
        public Directory(AdgConnection cn, string PathName) : base(cn, PathName, AdgObjectTypes.Directory) {
            m_helper = new DirectoryHelper<Directory>(this);

            m_subType = AdgSubTypes.Unknown;
            m_remotePathName = null;
        }

        // *********************************************************
        //
        protected override void Dispose(bool isDisposing) {
            // The helper is disposed after the base, and only on explicit disposal.
            base.Dispose(isDisposing);
            if (isDisposing) m_helper.Dispose();
        }

        // *********************************************************
        //
        public override AdgSubTypes AdgSubType {
            get {
                // The base value is fetched and cached while m_subType still holds its enum
                // default. RemotePathName and AttachRemoteDirectory can also set the cached value.
                if (m_subType == default(AdgSubTypes))
                    m_subType = base.AdgSubType;
                return m_subType;
            }
        }

        // *********************************************************
        //
        /// <summary>
        /// Creates a physical presence of this directory on your spooling device.
        /// </summary>
        protected override void Createx() {
            // Sends only this directory's path with CreateDirectoryTreeBranch and passes no reply
            // handler.
            var dl = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
            dl.CallOutParms(
                    MsgID.CreateDirectoryTreeBranch,
                    new PathWrap(m_pathname).Write,
                    null);
        }

        // *********************************************************
        //
        /// <summary>
        /// Create a new sub-Directory under this one and return an IDirectory
        /// object for that Directory.
        /// </summary>
        /// <param name="Name">Name for the new Directory.</param>
        /// <returns>The IDirectory object for the newly created Directory object.</returns>
        public IDirectory CreateSubDirectory(string Name) {
            try {
                // Prepare and Complete bracket each server call in this class; Complete runs in
                // finally even when the call throws.
                Prepare();

                var dl = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
                // The parent path is sent first, then the new name.
                dl.CallOutParms(MsgID.CreateDirectory, dlOut => {
                            PathWrap.Put(dlOut, m_pathname);
                            NameWrap.Put(dlOut, Name);
                        }, null);

                // The child path is built locally: "/a" with "b" gives "/a/b", and "/a/" gives the
                // same result with no doubled slash.
                string NewDir = m_pathname;
                if (!NewDir.EndsWith("/", StringComparison.Ordinal)) NewDir += "/";
                NewDir += Name;

                // The returned object is only constructed here; nothing further is read from the
                // server for it.
                var Dir = new Directory(Connection, NewDir);
                return Dir;
            } finally {
                Complete();
            }
        }

        // *************************************************************
        //
        public ArrayList ItemList {
            get {
                // The lock is taken on this object while the helper's current list is fetched.
                lock(this) {
                    return m_helper.CurrentItemList;
                }
            }
        }

        // *********************************************************
        //
        /// <summary>
        /// The AdgObjectElement of this direcory's meta data.
        /// </summary>
        public override AdgObjectElement SchemaID {
            get {
                return m_helper.SchemaID;
            }
        }

        // *********************************************************
        //
        public override IEnumerable<IAdgObject> ChildObjects {
            get {
                // A null item list yields an empty sequence rather than null.
                return ItemList?.Cast<IAdgObject>() 
                    ?? Enumerable.Empty<IAdgObject>();
            }
        }

        // *************************************************************
        //
        public string RemotePathName {
            get {
                // Any cached path, including an empty one, ends the lookup without a server call.
                if (m_remotePathName != null) return m_remotePathName;


                // The server is asked only while the subtype still holds its default or is Remote;
                // any other subtype skips straight to the empty result.
                if (m_subType == default(AdgSubTypes)
                    || m_subType == AdgSubTypes.Remote) {
                    try {
                        Prepare();

                        var ch = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
                        ch.Call(
                            MsgID.GetDirectoryAttr,
                            new PathWrap(m_pathname).Write,
                            dl => {
                                    // The reply carries the subtype byte first and then the remote
                                    // path, and both are cached.
                                    m_subType = (AdgSubTypes) ByteWrap.Get(dl);
                                    m_remotePathName = PathWrap.Get(dl);
                                },
                            null);
                    } finally {
                        Complete();
                    }
                }

                // A null result is stored as empty, so a directory without a remote path is looked
                // up at most once.
                if (m_remotePathName == null) m_remotePathName = string.Empty;
                return m_remotePathName;
            }
        }

        // *************************************************************
        //
        public void AttachRemoteDirectory(string remotePathName) {
            try {
                Prepare();

                var ch = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
                ch.CallOutParms(
                        MsgID.AttachDirectory,
                        dlOut => {
                            // This directory's path is sent first, then the remote path it is
                            // attached to.
                            PathWrap.Put(dlOut, m_pathname);
                            PathWrap.Put(dlOut, remotePathName);
                        },
                        null);

                // The caches change only after the call returns, so a failed attach leaves them
                // untouched.
                m_subType = AdgSubTypes.Remote;
                m_remotePathName = remotePathName;
            } finally {
                Complete();
            }
        }

        // *********************************************************
        //
        /// <summary>
        /// Obtains an enumerator for iterating over the objects in
        /// this Directory.
        /// </summary>
        public IEnumerable Enumerator {
            // This is an iterator: nothing runs, not even Prepare, until the first MoveNext.
            // Complete runs when enumeration finishes or the enumerator is disposed.
            get {
                try {
                    Prepare();
                    var dlSource = Connection.SourceProvider as DataLinkSource;
                    // The lock on the current DataLink is held across every yield, so other code
                    // locking that link waits until enumeration ends.
                    lock (dlSource.CurrentDataLink) {
                        dlSource.CurrentDataLink.CallOutParms(
                                MsgID.EnumDirectoryObjects,
                                new PathWrap(m_pathname).Write,
                                null);

                        try {
                            while (!dlSource.CurrentDataLink.Channel.EOS) {
                                // Entries for which GetDirectoryEntryEx returns null are skipped,
                                // not yielded.
                                IAdgObject obj = GetDirectoryEntryEx(m_pathname,Connection);
                                if (obj != null) yield return obj;
                            }
                        } finally {
                            // If the caller stops before the end, the channel is forced to end of
                            // stream before the lock is released.
                            if (!dlSource.CurrentDataLink.Channel.EOS) {
                                dlSource.CurrentDataLink.Channel.ForceEOS();
                            }
                        }
                    }
                } finally {
                    Complete();
                }
            }
        }

        // *************************************************************
        //
        /// <summary>
        /// Enumerates the objects in this Directory.
        /// </summary>
        /// <param name="user"></param>
        public void Enumerate(AdgEnumerator user) {
            m_helper.Enumerate(user);
        }
        
        // *************************************************************
        //
        /// <summary>
        /// Repairs AdgLite database files
        /// </summary>
        /// <param name="repairOptions">The options for the repair operation</param>
        /// <param name="observer">An optional delegate to view the messages returned from the repair operation</param>
        public void RepairObjects(RepairOptions repairOptions, AdgObserver observer) {
            try {
                Prepare();
                var dlSource = Connection.SourceProvider as DataLinkSource;

                // Unlike the CallOutParms calls above, Call takes a reply handler, which reads the
                // repair messages.
                dlSource.CurrentDataLink.Call(
                        MsgID.RepairDatabaseFiles,
                        dlOut => {
                            // Sends the path, the options as an int, and 1 or 0 for whether an
                            // observer was given.
                            PathWrap.Put(dlOut, m_pathname);
                            IntWrap.Put(dlOut, (int) repairOptions);
                            IntWrap.Put(dlOut, observer != null ? 1 : 0);
                        },
                        dl => {
                            // Without an observer the handler reads nothing back.
                            if (observer == null) return;
                            try { 
                                // Each message is one string, passed in order to the observer
                                // until the end of the stream.
                                while (!dl.Channel.EOS)
                                    observer(DgStringWrap.Get(dl));
                            } catch {
                                // If the observer or a read throws, the stream is forced to end
                                // before the exception is rethrown.
                                dl.Channel.ForceEOS();
                                throw;
                            } 
                        },
                        null);
            } finally {
                Complete();
            }
        }


        // *************************************************************
        //
        internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx) {
            // The helper reads attributes only if the base accepted them; false from either one
            // ends the read.
            if (!base.ReadXmlAttributes(reader, newName, ctx)) return false;
            return m_helper.ReadXmlAttributes(reader, newName, ctx);
        }

        // *********************************************************
        //
        internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx) {
            // The base content is read first, then the helper's.
            base.ReadXmlContent(reader, ctx);
            m_helper.ReadXmlCreate(reader, ctx);
        }

        // *********************************************************
        //
        internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx) {
            // The base content is written first, then the helper's, the same order ReadXmlContent
            // uses.
            base.WriteXmlContent(writer, ctx);
            m_helper.WriteXmlContent(writer, ctx);
        }

        // *********************************************************
        //
        public override XmlDocument BasesXml {
            // Directories report no base objects.
            get { return XmlBaseObjects.None; }
        }
        
        // *************************************************************
        //
        protected internal override WriteXmlContext GetWriteXmlContext(XmlOptions options,
                XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener) {
            // The write context comes entirely from the helper.
            return m_helper.GetWriteXmlContext(options, hndlr, opener);
        }

        // *************************************************************
        //
        protected internal override string GetBaseRelativeRootName() {
            return m_helper.GetBaseRelativeRootName();
        }

        // *************************************************************
        //
        public void Enumerate(AdgEnumerator user, FileTypes fType, bool sysObjs) {
            // Filtered form: the helper applies the file type and system-object choice.
            m_helper.Enumerate(user, fType, sysObjs);
        }
    }

    // *********************************************************
    //
    class FalseCharTranslator : CharTranslator {
        readonly Encoding m_enc;

        public FalseCharTranslator(DataLink dl, Encoding encoding) 
            : base(dl, encoding.GetEncoder(), encoding.GetDecoder()) {
            m_enc = encoding;
            // ExtBuffer(1024) is called once the base has been built with this encoding's encoder
            // and decoder.
            ExtBuffer(1024);
        }

        // *********************************************************
        //
        public override int GetMaxEncodedByteCount(int cChars) {
            // The maximum byte count comes straight from the wrapped Encoding.
            return m_enc.GetMaxByteCount(cChars);
        }

        // *********************************************************
        //
        public override CharTranslator ReConstruct(DataLink dl) {
            // A fresh translator is made for the other DataLink with the same Encoding, so it gets
            // its own encoder and decoder.
            return new FalseCharTranslator(dl, m_enc);
        }
    }
}
