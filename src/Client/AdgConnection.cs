/*
 * Manages one connection to the server database. A read-only copy of the source profile describes
 * the target. Open either takes a provider from the connection pool or creates one through the
 * source factory, opens it and applies the initial library list. Dispose runs the reverse path: it
 * returns eligible providers to the pool or closes them, then swaps the profile for a serialized
 * shadow so a later Open can rebuild it. Server getters, transactions, the monitor and
 * cancellation all read the current provider, so most of them need an open connection.
 * Synchronized wraps a connection in a nested subclass that takes a private lock around its calls.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Client
{
    /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Class/*' />
    public class AdgConnection : ICloneable, IDisposable {


        /// <summary>
        /// The profile used to open the connection, owned by this instance. Dispose disposes it and
        /// sets it to null, and that null is what marks the instance as disposed for the
        /// SourceProfile getter and for Open.
        /// </summary>
        private SourceProfile    m_sourceProfile;
        /// <summary>
        /// Serialized copy taken by Dispose before the profile is released. Open and
        /// GetSourceProfileCopy rebuild a profile from it, which is why a closed connection can be
        /// opened again.
        /// </summary>
        private UserSerializedSourceProfile m_shadowSourceProfile;
        /// <summary>
        /// Keeps the error from building the shadow profile, so Open can pass it as the inner
        /// exception of its ObjectDisposedException.
        /// </summary>
        private Exception               m_sourceProfileSerializationException;

        // attributes related to runtime options
        private readonly IExchange5250    m_exchange5250;
        /// <summary>
        /// Can be set only while the connection is closed. Any non-null value makes Open skip the
        /// connection pool.
        /// </summary>
        private OpenAccessRpg      m_openAccessRpg;
        /// <summary>
        /// Same rules as the Open Access RPG handler: it can change only while closed, and a
        /// non-null name makes Open skip the pool.
        /// </summary>
        private string             m_terminalDeviceName;
        /// <summary>
        /// Cached answer of the multi-member query; null means it has not been asked yet. Once set,
        /// the value stays for the life of the instance, across close and reopen.
        /// </summary>
        private bool?              m_supportsMultimember;

        /// <summary>
        /// Created lazily by the Monitor property and disposed first in Dispose.
        /// </summary>
        private CYRIVO.DataGate.DataLink.Monitor m_monitor;
        #region Public Properties 

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="DeviceCodePageID"]/*' />
        [Obsolete("Please use GetDeviceCodePageID() method instead.")]
        public int DeviceCodePageID {
            // Each obsolete getter forwards to its Get method, so it throws the same not-open
            // ApplicationException when the connection is closed.
            get { return GetDeviceCodePageID(); }
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="PeerAltCodePageID"]/*' />
        [Obsolete("Please use GetPeerAltCodePageID() method instead.")]
        public int PeerAltCodePageID {
            get { return GetPeerAltCodePageID(); }
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="PeerVersion"]/*' />
        [Obsolete("Please use GetPeerVersion() method instead.")]
        public ProtoLevel PeerVersion {
            get { return GetPeerVersion(); }
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="SupportsMultiMember"]/*' />
        [Obsolete("Please use GetSupportsMultiMember() method instead.")]
        public bool SupportsMultiMember {
            get { return GetSupportsMultiMember(); }
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="DatabaseAttributes"]/*' />
        [Obsolete("Please use GetDatabaseAttributes() method instead.")]
        public DatabaseAttributes DatabaseAttributes {
            get { return GetDatabaseAttributes(); }
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="CurrentVersion"]/*' />
        [Obsolete("Please use CurrentProtocolVersion property instead.")]
        public ProtoLevel CurrentVersion {
            // Static protocol level of this client, readable without opening a connection.
            get { return DataLinkSource.CurrentVersion; }
        }

        /// <summary>
        /// Obsolete.
        /// </summary>
        [Obsolete("Please use ILibraryList.CurrentUserLibraries instead (obtain ILibraryList instance via AdgFactory.NewLibraryList()).")]
        public string[] CurrentUserLibl {
            set {
                // Passes the list straight to the current provider, so it needs an assigned
                // provider. It does not change the profile's initial library list, which Open
                // applies.
                SourceProvider.ChangeCurrentLibl(value);
            }
        }
        #endregion

        #region Constructors

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Constructor[@name="AdgConnection(String)"]/*' />
        public AdgConnection(string dbName)
            : this(dbName, exchange5250: null) {
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Constructor[@name="AdgConnection(String, IExchange5250)"]/*' />
        public AdgConnection(string dbName, IExchange5250 exchange5250) {

            AdgTrace.Line(dbName);

            m_supportsMultimember = null;
            // The profile built from the name is stored as returned. The profile-based constructor
            // clones and freezes the one it is given instead.
            m_sourceProfile = DatabaseName.ToSourceProfile(dbName);
            m_exchange5250 = exchange5250;
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Constructor[@name="AdgConnection(SourceProfile)"]/*' />
        public AdgConnection(SourceProfile sp)
            : this(sp, exchange5250: null) {
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Constructor[@name="AdgConnection(SourceProfile, IExchange5250)"]/*' />
        public AdgConnection(SourceProfile sp, IExchange5250 exchange5250) {

            // The null check runs before tracing and cloning, so a null profile never reaches the
            // trace.
            if (sp == null) throw new ArgumentNullException("sp");

            AdgTrace.Line(sp);

            m_supportsMultimember = null;
            // Cloning and freezing means the caller's later edits, and this connection's Dispose
            // of its own copy, leave the caller's profile untouched.
            m_sourceProfile = sp.Clone() as SourceProfile;
            m_sourceProfile.MakeReadOnly();
            m_exchange5250 = exchange5250;
        }
        #endregion


        /// <summary>
        /// Source profile used by the connection.
        /// </summary>
        /// <exception cref="ObjectDisposedException">
        /// If the connection has been closed and disposed.
        /// </exception>
        public SourceProfile SourceProfile {
            // After Dispose the field is null, so this getter throws ObjectDisposedException
            // rather than returning null.
            get { return m_sourceProfile ?? throw new ObjectDisposedException(nameof(AdgConnection)); }
        }

        /// <summary>
        /// Return a mutable copy of the source profile. The instance returned
        /// may be used to create another connection instance with the same settings.
        /// </summary>
        /// <returns>A mutable copy of the source profile or null if not available.</returns>
        public SourceProfile GetSourceProfileCopy() {
            // Tries the live profile first and otherwise rebuilds one from the shadow. It returns
            // null only after Dispose when the shadow could not be serialized.
            var sp = m_sourceProfile?.Clone() as SourceProfile;
            if (sp != null)
                return sp;
            return m_shadowSourceProfile?.GetNew();
        }

        internal ISourceProvider SourceProvider { get; set; }

        internal License License { get; private set; }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="OpenAccessRpg"]/*' />
        public OpenAccessRpg OpenAccessRpg {
            get { return m_openAccessRpg; }
            set {
                // Changing the handler on an open connection is rejected, because the value is
                // used only by the next Open.
                if (State == ConnectionState.Open)
                    throw new ApplicationException(Properties.MiscMessages.AdgConnection_DatabaseAlreadyOpen);
                m_openAccessRpg = value;
            }
        }

        public string TerminalDeviceName {
            get { return m_terminalDeviceName; }
            set {
                // Same rule as OpenAccessRpg: the device name is read only when Open builds a new
                // provider.
                if (State == ConnectionState.Open)
                    throw new ApplicationException(Properties.MiscMessages.AdgConnection_DatabaseAlreadyOpen);
                m_terminalDeviceName = value;
            }
        }

        #region Server Property Getters

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="GetDeviceCodePageID"]/*' />
        public virtual int GetDeviceCodePageID() {
            // Needs an open connection; the value comes from the provider viewed as a
            // DataLinkSource.
            if (SourceProvider == null || State != ConnectionState.Open)
                throw new ApplicationException(Properties.MiscMessages.AdgConnection_DatabaseNotOpen);
            return (SourceProvider as DataLinkSource).DeviceCodePageID;
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="GetPeerAltCodePageID"]/*' />
        public virtual int GetPeerAltCodePageID() {
            if (SourceProvider == null || State != ConnectionState.Open)
                throw new ApplicationException(Properties.MiscMessages.AdgConnection_DatabaseNotOpen);
            return (SourceProvider as DataLinkSource).PeerAltCodePageID;
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="GetSupportsMultiMember"]/*' />
        public virtual bool GetSupportsMultiMember() {
            // The lambda defers the provider query, so the server is asked only while the cache is
            // still empty.
            return GetSupportsMultiMemberCached(() => GetSupportsMultiMemberFromProvider());
        }


        private bool GetSupportsMultiMemberFromProvider() {
            // When the connection is closed, it is opened just for this query, and the using block
            // disposes it afterwards. The call therefore leaves this instance closed, and the
            // shadow profile made by Dispose lets a later Open still work.
            if (SourceProvider != null && State == ConnectionState.Open)
                return SourceProvider.SupportsMultiMember;
            using (this) {
                Open(OpenOptions.Default);
                return SourceProvider.SupportsMultiMember;
            }
        }

        /// <summary>
        /// Stores the first result, true or false, and never calls the getter again. The getter is
        /// a parameter so callers can supply another way to obtain the answer.
        /// </summary>
        internal bool GetSupportsMultiMemberCached(Func<bool> getter) {
            if (!m_supportsMultimember.HasValue) {
                m_supportsMultimember = getter();
            }
            return m_supportsMultimember.Value;
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="GetPeerVersion"]/*' />
        public virtual ProtoLevel GetPeerVersion() {
            // Like the other server getters, this throws ApplicationException unless a provider is
            // assigned and open.
            if (SourceProvider == null || State != ConnectionState.Open)
                throw new ApplicationException(Properties.MiscMessages.AdgConnection_DatabaseNotOpen);
            var provider = SourceProvider as DataLinkSource;
            // A provider that is not a DataLinkSource reports this client's own protocol level in
            // place of a peer version.
            if (provider == null) return CurrentProtocolVersion;
            return provider.PeerVersion;
        }


        /// <summary>
        /// Returns a <see cref="ProtoLevel"/> value indicating support for current communications protocol.
        /// </summary>
        public static ProtoLevel CurrentProtocolVersion {
            get { return CYRIVO.DataGate.DataLink.DataLinkSource.CurrentVersion; }
        }
        #endregion


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="State"]/*' />
        public virtual ConnectionState State {
            get {
                // Only two states are ever reported: Closed when there is no provider or the
                // provider is not open, and Open otherwise.
                if (SourceProvider == null || !SourceProvider.IsOpen)
                    return ConnectionState.Closed;
                return ConnectionState.Open;
            }
        }


        internal virtual bool Reset() {
            // A closed connection counts as successfully reset; otherwise the provider's result is
            // returned.
            if (State == ConnectionState.Closed)
                return true;
            return SourceProvider.ResetConnection();
        }

        #region Connection Termination Methods
        /// <summary>
        /// [Note: This method is equivalent to invoking <see cref="Dispose()"/>. It closes
        /// the connection to AS/400 and releases resources associated with it.]
        /// </summary>
        public void Close() {
            // Closing is the same as disposing, so a closed connection has released its profile,
            // and reopening relies on the shadow copy.
            Dispose();
        }


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="Dispose()"]/*' />
        public void Dispose() {
            Dispose(true);
            // Tells the runtime that no finalization is needed once cleanup has run.
            GC.SuppressFinalize(this);
        }


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="Dispose(Boolean)"]/*' />
        protected virtual void Dispose(bool isDisposing) {
            // Disconnect from AS/400, freeing data-stream data buffers as we do so...
            lock (this) {
                // The monitor and provider are released only on an explicit Dispose; the profile
                // handling below runs on every call.
                if (isDisposing) {
                    // The monitor is detached before it is disposed, so a repeated Dispose does
                    // not dispose it twice. A later Monitor read creates a fresh one.
                    var mon = m_monitor;
                    m_monitor = null;
                    mon?.Dispose();
                    
                    // The provider goes back to the pool only when the connection is open, the
                    // pooling timeout is non-zero, there is no 5250 exchange and the platform is
                    // not the SQL client. Otherwise any assigned provider is closed for good.
                    if (State == ConnectionState.Open && m_sourceProfile != null 
                        && m_sourceProfile.PoolingTimeout != 0 
                        && m_exchange5250 == null 
                        && !m_sourceProfile.IsSqlClientPlatform) {
                        LogCloser("Back to the Pool");
                        ConnectionPooler.Instance.Disconnect(this);

                    } else if (SourceProvider != null) {

                        LogCloser("Permanent Disconnect");
                        SourceProvider.Close();
                    }
                    
                    // Clearing the provider makes State report Closed, and the server getters then
                    // throw their not-open error.
                    SourceProvider = null;
                }
                if (m_sourceProfile != null) {
                    // The shadow is built only once, so repeated close and reopen cycles reuse the
                    // first serialized copy.
                    if (m_shadowSourceProfile == null) {
                        try {
                            m_shadowSourceProfile = new UserSerializedSourceProfile(m_sourceProfile);
                        } catch (Exception ex) {
                            // The failure is recorded for Open's ObjectDisposedException and then
                            // rethrown to the caller of Dispose.
                            m_sourceProfileSerializationException = ex;
                            m_shadowSourceProfile = null;
                            throw;
                        }
                    }
                    // Disposing and clearing the profile is what later Open calls detect to
                    // rebuild it from the shadow.
                    m_sourceProfile.Dispose();
                    m_sourceProfile = null;
                }
            }
        }
        #endregion


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginAutoTransaction(TransactionLevel, String)"]/*' />
        public IAdgTransaction BeginAutoTransaction(TransactionLevel tl, string Options) {
            // Uses an empty name; the three-argument overload supplies the automatic restart
            // attributes.
            return BeginAutoTransaction(tl, "", Options);
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginAutoTransaction(String, String)"]/*' />
        public IAdgTransaction BeginAutoTransaction(string Name, string Options) {
            // Medium is the default level whenever only a name is given.
            return BeginAutoTransaction(TransactionLevel.Medium, Name, Options);
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginAutoTransaction(TransactionLevel, String, String)"]/*' />
        public virtual IAdgTransaction BeginAutoTransaction(TransactionLevel tl, string Name, string Options) {
            // Combines the commit-and-restart and rollback-and-restart attributes; plain
            // BeginTransaction passes None instead.
            TransactionAttributes attrs = TransactionAttributes.RollbackAndRestart | TransactionAttributes.CommitAndRestart;
            return new AdgTransaction(this, tl, attrs, Name, Options);
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginTransaction(TransactionLevel)"]/*' />
        public IAdgTransaction BeginTransaction(TransactionLevel tl) {
            // The overloads chain down: level alone gets an empty name, then empty options, and
            // the four-argument form builds the transaction.
            return BeginTransaction(tl, "");
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginTransaction(String)"]/*' />
        public IAdgTransaction BeginTransaction(string Name) {
            // Medium is the default level, matching BeginAutoTransaction.
            return BeginTransaction(TransactionLevel.Medium, Name);
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginTransaction(TransactionLevel, String)"]/*' />
        public IAdgTransaction BeginTransaction(TransactionLevel tl, string Name) {
            return BeginTransaction(tl, Name, "");
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="BeginTransaction(TransactionLevel, String, String)"]/*' />
        public virtual IAdgTransaction BeginTransaction(TransactionLevel tl, string Name, string Options) {
            return new AdgTransaction(this, tl, TransactionAttributes.None, Name, Options);
        }


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="GetDatabaseAttributes"]/*' />
        public virtual DatabaseAttributes GetDatabaseAttributes() {
            // Needs an open connection, like the other server getters.
            if (SourceProvider == null || State != ConnectionState.Open)
                throw new ApplicationException(Properties.MiscMessages.AdgConnection_DatabaseNotOpen);

            return SourceProvider.DatabaseAttributes;
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="ChannelInfo"]/*' />
        public IChannelSecurity ChannelInfo {
            // Returns null when there is no provider, instead of throwing.
            get { return SourceProvider?.ChannelSecurity; }
        }

        /// <summary>
        /// Opens this database connection and initializes/readies us for i5/OS communications.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// One or more <see cref="ConnectionPooler"/> properties were set to invalid/outside-of-bounds values.
        /// </exception>
        /// <exception cref="ApplicationException">
        /// 5250 Exchange profile required but not supplied.
        /// </exception>
        public void Open() => Open(OpenOptions.Default, default);

        /// <summary>
        /// Opens this database connection.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <exception cref="InvalidOperationException">
        /// One or more <see cref="ConnectionPooler"/> properties were set to invalid/outside-of-bounds values.
        /// </exception>
        /// <exception cref="ApplicationException">
        /// 5250 Exchange profile required but not supplied.
        /// </exception>
        /// <exception cref="dgException"/>
        /// <exception cref="OperationCanceledException">
        /// If the open was canceled.
        /// </exception>
        public void Open(CancellationToken cancellationToken) => Open(OpenOptions.Default, cancellationToken);

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="Open(OpenOptions)"]/*' />
        /// <exception cref="InvalidOperationException">
        /// One or more <see cref="ConnectionPooler"/> properties were set to invalid/outside-of-bounds values.
        /// </exception>
        /// <exception cref="ApplicationException">
        /// 5250 Exchange profile required but not supplied.
        /// </exception>
        public void Open(OpenOptions openOptions) => Open(openOptions, default);

        /// <summary>
        /// Opens this database connection.
        /// </summary>
        /// <param name="openOptions"/>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <exception cref="InvalidOperationException">
        /// One or more <see cref="ConnectionPooler"/> properties were set to invalid/outside-of-bounds values.
        /// </exception>
        /// <exception cref="ApplicationException">
        /// 5250 Exchange profile required but not supplied.
        /// </exception>
        /// <exception cref="dgException"/>
        /// <exception cref="OperationCanceledException">
        /// If the open was canceled.
        /// </exception>
        public virtual void Open(OpenOptions openOptions, CancellationToken cancellationToken) {

            AdgTrace.Line(State);

            // Opening an already open connection does nothing; the options and the token are
            // ignored.
            if (State == ConnectionState.Open)
                return;

            // After Dispose, the profile is rebuilt from the shadow copy, which lets a disposed
            // connection be opened again.
            if (m_sourceProfile == null && m_shadowSourceProfile != null) {
                m_sourceProfile = m_shadowSourceProfile.GetNew();
            }
            // With neither a profile nor a shadow, the connection cannot be rebuilt. The recorded
            // serialization error becomes the inner exception.
            if (m_sourceProfile == null)
                throw new ObjectDisposedException(Properties.MiscMessages.AdgConnection_ShadowSourceProfileFailure, m_sourceProfileSerializationException);

            // A license is created for each Open and checked before any provider is opened. An
            // invalid license throws, and nothing has been connected at that point.
            License = License.Create(this);
            License.ThrowOnInvalidConnectionOpen();

            var pooled = false;

            // Because || short-circuits, the pool is asked only when the timeout is non-zero and
            // none of these is in use: the SQL client platform, a 5250 exchange, an Open Access
            // RPG handler or a terminal device name. The variable pooled is set inside the
            // condition, so it stays false when the pool is skipped or declines. In those cases
            // the block opens a provider directly, reusing one already assigned.
            if (m_sourceProfile.PoolingTimeout == 0
                || m_sourceProfile.IsSqlClientPlatform // SQLC(TCP) not yet supported with pooling.
                || m_exchange5250 != null 
                || m_openAccessRpg != null 
                || m_terminalDeviceName != null 
                || !(pooled = ConnectionPooler.Instance.Connect(this))) {

                // This is a new connection or we didn't get one from the ConnectionPooler...
                if (SourceProvider == null) {
                    // This is a new connection that has not yet been opened, so create and
                    // assign it a source-provider (NO, this connection isn't pooled)...
                    SourceProvider = SourceFactory.Default.CreateSource(m_sourceProfile);
                }

                // Open the connection to the AS/400 (possibly re-establishing data-stream buffers)...
                SourceProvider.Open(m_sourceProfile, m_exchange5250, m_openAccessRpg, openOptions, m_terminalDeviceName, cancellationToken);

                // Ready the connection for client communications with the AS/400;
                // set up the original library-list, etc...
                SourceProvider.PostOpenInit(this);
            }

            // Pooled connections skip the initial library list. Otherwise the list is applied only
            // when it has entries and its first entry is not *SYSVAL in any letter case. For
            // example, a list whose first entry is "*sysval" is left alone, while { "LIBA", "LIBB"
            // } is sent as the current list.
            if (!pooled) {
                var libl = m_sourceProfile.InitialLibraryList;
                if (libl.Any() && libl.First().ToUpperInvariant() != "*SYSVAL")
                    SourceProvider.ChangeCurrentLibl(libl.ToArray());
            }

            // Logging only produces output when the profile enables it, as checked in
            // LogWithStackTrace.
            LogOpener();

            // GetPeerAltCodePageID is valid here because the provider is open by this point.
            if (m_exchange5250 != null) {
                // This call completes the open operation; it essentially becomes our
                // "PostOpenInit()" (above) operation.  This call just tells the 5250
                // exchange implementation that we're done and passes it the doc-PC
                // codepage so that character field data can be handled properly.
                m_exchange5250.CompleteOpen(GetPeerAltCodePageID());
            }

        } // Open() method



        private static string FormatLogString(string logLine) {
            // Pads or cuts the text to exactly 69 characters and adds a four-character marker. For
            // example, "Connecting Thread:12" (20 characters) becomes 69 characters plus " << ",
            // 73 in all.
            return logLine.PadRight(69).Substring(0, 69) + " << ";
        }

        private static string GetCurrentThreadName() {
            // The managed thread id is used as the thread name, formatted with the current
            // culture.
            return Thread.CurrentThread.ManagedThreadId.ToString(System.Globalization.NumberFormatInfo.CurrentInfo);
        }

        private void LogCloser(string detail) {
            string line = detail + " Thread:" + GetCurrentThreadName();
            LogWithStackTrace(FormatLogString(line));
        }

        private void LogOpener() {
            string line = "Connecting Thread:" + GetCurrentThreadName();
            LogWithStackTrace(FormatLogString(line));
        }

        private void LogWithStackTrace(string message) {
            // Logging runs only when the profile's Text equals the program name called below;
            // otherwise the logging helpers do no work.
            if (m_sourceProfile.Text != "ASNALOGTXT") return;

            // Skipping three frames drops this method, the LogOpener or LogCloser helper and their
            // caller, so the listed frames begin at whoever called Open or Dispose.
            var stackTrace = new System.Diagnostics.StackTrace(3);
            var frames = stackTrace.GetFrames();
            var sb = new StringBuilder(message);
            sb.Append("  ");
            // Each frame adds its type and method name, padded through FormatLogString so every
            // entry has the same width.
            foreach (var frame in frames) {
                var method = frame.GetMethod();
                var txt = method.ReflectedType.Name + "." + method.Name;
                sb.Append(FormatLogString(txt));
            }
            // The message runs as a program call over this same connection, with one
            // 3000-character input parameter carrying the text and the frames.
            using (var program = new As400Program(this, "ASNALOGTXT")) {
                var p1 = new ProgParm(new ProgParmType("Parm1", 0, FieldType.NewChar(3000)), DataDirection.Input);
                program.AppendParm(p1);
                program.ObjectToParm(p1, (object)sb.ToString());
                // A dgException from the program call is swallowed, so a logging failure does not
                // stop Open or Dispose.
                try {
                    program.Execute();
                } catch (dgException) { }
            }
        }

        #region ICloneable Members

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="Clone"]/*' />
        public virtual object Clone() {

            AdgTrace.Line();

            // The copy is disposed once the new connection's constructor has cloned it. If no copy
            // is available, that constructor throws ArgumentNullException.
            using (var sp = GetSourceProfileCopy()) {
                var result = new AdgConnection(sp);
                // The clone gets its own provider. It is opened with default options whenever this
                // connection is open, whatever options this connection used.
                if (State == ConnectionState.Open)
                    result.Open();
                return result;
            }
        }
        #endregion

        #region (Object overrides) - Equality and hashing...
        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/ClassMember[@name="Operator:Equal(AdgConnection, AdgConnection)"]/*' />
        public static bool operator ==(AdgConnection x, AdgConnection y) {
            // Reference checks come first; comparing with == here would call this operator again.
            if (object.ReferenceEquals(x, y))
                return true;
            if (object.ReferenceEquals(x, null)
                || object.ReferenceEquals(y, null))
                return false;
            return x.Equals(y);
        }


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/ClassMember[@name="Operator:NotEqual(AdgConnection, AdgConnection)"]/*' />
        public static bool operator !=(AdgConnection x, AdgConnection y) {
            return !(x == y);
        }


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="Equals(Object)"]/*' />
        public override bool Equals(object obj) {
            var cn = obj as AdgConnection;
            // Two connections are equal when their profile fields compare equal under
            // SourceProfile's == operator; the providers are not compared.
            return (cn != null) && (m_sourceProfile == cn.m_sourceProfile);
        }


        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="GetHashCode"]/*' />
        public override int GetHashCode() {
            // The hash comes from the same profile that Equals compares, which keeps the two
            // consistent.
            return m_sourceProfile?.GetHashCode() ?? 0;
        }
        #endregion

        #region Decoder and Encoder properties
        public virtual System.Text.Decoder Decoder {
            // Both coders come from the provider, so they need an assigned provider.
            get { return SourceProvider.Decoder; }
        }

        public virtual System.Text.Encoder Encoder {
            get { return SourceProvider.Encoder; }
        }
        #endregion

        #region Synchronizing Approaches
        /// <summary>
        /// A separate thread-safe instance of a connection, only intended for cases where sharing
        /// a connection instances across multiple threads should remain free from data race conditions,
        /// for instance in web service methods. Should be disposed after each usage, the connection instances cached should
        /// be the underlying connections.
        /// </summary>
        private class SyncConnection : AdgConnection {
            /// <summary>
            /// Each wrapper has its own lock object, separate from the lock on the instance that
            /// the base Dispose takes.
            /// </summary>
            private readonly object m_myLock = new object();

            #region overridden Properties

            /// <summary>
            /// These hiding properties route through the wrapper's locked Get methods instead of
            /// the base forwarding properties.
            /// </summary>
            new public int DeviceCodePageID {
                get { return GetDeviceCodePageID(); }
            }

            new public int PeerAltCodePageID {
                get { return GetPeerAltCodePageID(); }
            }

            new public ProtoLevel PeerVersion {
                get { return GetPeerVersion(); }
            }

            new public bool SupportsMultiMember {
                get { return GetSupportsMultiMember(); }
            }

            new public DatabaseAttributes DatabaseAttributes {
                get { return GetDatabaseAttributes(); }
            }

            #endregion

            #region Constructors

            /// <summary>
            /// Built from the other connection's profile, which the base constructor clones. The
            /// wrapper therefore owns its own profile and provider; it does not share the
            /// original's.
            /// </summary>
            public SyncConnection(AdgConnection cn)
                : base(cn.m_sourceProfile ?? cn.m_shadowSourceProfile?.GetNew()) {
            }
            #endregion

            #region overridden Methods

            /// <summary>
            /// Each member takes m_myLock and then calls the base member. The base members are
            /// virtual, so calls on one instance run one at a time through either type.
            /// </summary>
            public override object Clone() {
                lock (m_myLock)
                    return base.Clone();
            }

            public override void Open(OpenOptions options, CancellationToken ct = default) {
                lock (m_myLock) base.Open(options, ct);
            }

            public new void Open(CancellationToken ct = default) {
                lock (m_myLock) base.Open(ct);
            }

            public override int GetDeviceCodePageID() {
                lock (m_myLock)
                    return base.GetDeviceCodePageID();
            }

            public override int GetPeerAltCodePageID() {
                lock (m_myLock)
                    return base.GetPeerAltCodePageID();
            }

            public override bool GetSupportsMultiMember() {
                lock (m_myLock)
                    return base.GetSupportsMultiMember();
            }

            public override ProtoLevel GetPeerVersion() {
                lock (m_myLock)
                    return base.GetPeerVersion();
            }

            public override DatabaseAttributes GetDatabaseAttributes() {
                lock (m_myLock)
                    return base.GetDatabaseAttributes();
            }

            public override IAdgTransaction BeginTransaction(TransactionLevel tl, string Name, string Options) {
                lock (m_myLock)
                    return base.BeginTransaction(tl, Name, Options);
            }

            public override IAdgTransaction BeginAutoTransaction(TransactionLevel tl, string Name, string Options) {
                lock (m_myLock)
                    return base.BeginAutoTransaction(tl, Name, Options);
            }

            internal override bool Reset() {
                lock (m_myLock)
                    return base.Reset();
            }

            #endregion

            #region Overridden Properties
            public override ConnectionState State {
                // State is read under the lock so it agrees with a concurrent Open or Dispose on
                // the same wrapper.
                get { lock (m_myLock) return base.State; }
            }
            #endregion

            #region overridden Methods

            protected override void Dispose(bool isDisposing) {
                // Dispose(bool) is virtual, so this lock is taken even when Dispose is called
                // through a base-typed reference. The base then also locks on the instance.
                lock (m_myLock)
                    base.Dispose(isDisposing);
            }

            #endregion

            #region Decoder and Encoder properties
            public override System.Text.Decoder Decoder {
                get {
                    lock (m_myLock) 
                        return base.Decoder;
                }
            }

            public override System.Text.Encoder Encoder {
                get {
                    lock (m_myLock) 
                        return base.Encoder;
                }
            }
            #endregion
        }

        #endregion

        #region Monitor

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Property[@name="Monitor"]/*' />
        public IMonitor Monitor {
            get {
                // Created on first read and kept until Dispose; the getter itself takes no lock.
                if (m_monitor == null) {
                    m_monitor = new CYRIVO.DataGate.DataLink.Monitor(this);
                }
                return m_monitor;
            }
        }

        /// <include file='CodeDocDataObjects.xml' path='CodeDocDataObjects/Connection/Method[@name="Synchronized"]/*' />
        public static AdgConnection Synchronized(AdgConnection cn) {
            // A null argument is reported as a dgException that wraps the ArgumentNullException.
            if (cn == null)
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentNullException("cn"));
            // An existing wrapper is returned as is, so wrappers are never nested.
            if (cn is SyncConnection)
                return cn;
            // The wrapper is a separate connection with the same settings. If the source
            // connection is open, the wrapper is opened too; the source stays open and is not
            // disposed.
            var connw = new SyncConnection(cn);
            if (cn.State == ConnectionState.Open) {
                connw.Open();
            }
            return connw;
        }

        #endregion

        #region Cancelation

        /// <summary>
        /// Gets or sets the current cancellation token.
        /// </summary>
        public CancellationToken Canceler {
            // Reads CancellationToken.None while no provider is assigned.
            get => SourceProvider == null ? CancellationToken.None : SourceProvider.Canceler;
            set {
                // Without a provider, setting None is a no-op, but any other token throws, because
                // there is nowhere to store it.
                if (SourceProvider == null) {
                    if (value == CancellationToken.None)
                        return;
                    throw new InvalidOperationException(Properties.MiscMessages.AdgConnection_DatabaseNotOpen);
                }
                SourceProvider.SetCanceler(value);
            }
        }


        private bool IsCanceledExceptionImpl(Exception e) {
            // An OperationCanceledException counts only when its token equals this connection's
            // current token.
            if (e is OperationCanceledException oce)
                return Canceler == oce.CancellationToken;
            // An AggregateException matches if any inner exception does; other exceptions follow
            // their single InnerException chain. For example, a wrapper whose inner exception is
            // an OperationCanceledException carrying the current token gives true.
            if (e is AggregateException ae) {
                foreach (var ie in ae.InnerExceptions) {
                    if (IsCanceledExceptionImpl(ie))
                        return true;
                }
            } else if (e.InnerException != null)
                return IsCanceledExceptionImpl(e.InnerException);
            return false;
        }

        /// <summary>
        /// Testifies that exception <paramref name="e"/> is caused by cancelation.
        /// </summary>
        /// <param name="e">Exception in question.</param>
        /// <returns><see langword="true"/> if cancelation, <see langword="false"/> otherwise. 
        /// (Note that it can be false, even if <see cref="OperationCanceledException"/> has been detected
        /// if the exception was caused by other <see cref="CancellationToken"/>).</returns>
        public bool IsCanceledException(Exception e) {
            // With no token set, nothing is treated as a cancellation, even an
            // OperationCanceledException.
            if (Canceler == CancellationToken.None)
                return false;
            return IsCanceledExceptionImpl(e);
        }
        #endregion

    } // class AdgConnection

} // namespace CYRIVO.DataGate.Client
