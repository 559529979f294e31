/*
 * Adapts a record-oriented database engine to SQL Server. Open turns a SourceProfile's server,
 * port and SSL options into a SqlConnectionStringBuilder, and OpenSqlConnection resolves the
 * credentials and opens the main connection. PostOpenInit must follow with the owning
 * AdgConnection: it reads the system and user library lists and the QTEMP setting, clears QTEMP,
 * and records the parent connection that Dispose later uses to clear QTEMP again. The library list
 * is one comma-joined string whose first m_cSysLibl entries are system libraries, and
 * PrependSysLibl and ChangeCurrentLibl keep those entries in front. Database attributes, channel
 * security, the local data area and the second file-access connection are each created on first
 * use.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Security.Permissions;
using System.Threading;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Common;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;
using Decimal = System.Decimal;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CYRIVO.DataGate.ADO;

namespace CYRIVO.DataGate.ADO 
{
/// <summary>
/// Holds one main SqlConnection, an optional second connection for file data, and the per-session
/// library list and QTEMP state.
/// </summary>
class  SqlSource 
    : ISourceProvider 
    , ICancelerProvider
    , IDisposable
{
    // ctor
    // common
    private static String? s_procName;

    // Members
    // used in the ODBC provider
    private SqlDatabaseAttributes?  m_dbAttr;
    /// <summary>
    /// Opened either by the first read of FileDataConnection or at Open when ForceAllSessions is
    /// set, and closed and nulled in Dispose.
    /// </summary>
    private SqlConnection?          m_sqlFileAccess; // A separate second ODBC connection
                                                               // to allow the dg engine to access
                                                               // physical files while a rpg program
                                                               // has a cursor open on the file
    private String                  m_libl;                    // Current Library List
    /// <summary>
    /// ChangeCurrentLibl keeps this many leading entries of m_libl when it replaces the user part
    /// of the list.
    /// </summary>
    private Int32                   m_cSysLibl;                // # libs in the current
                                                               // library list that belong to GA
    private String?                 m_qtempConfig;              // Config location for QTEMP
    /// <summary>
    /// PostOpenInit replaces this with the SysVal setting, and an empty value makes
    /// TryGetHashtagPrefixSub return false.
    /// </summary>
    private String                  m_hashtagSubstitution;     // Hashtag field prefix sub (i.e., # -> @)
    /// <summary>
    /// Stays null until the first read of LocalDataArea, which allocates 2000 bytes of encoded
    /// blanks.
    /// </summary>
    private Byte[]?                 m_lda;                      // An 80% IBM emulation
    private SqlChannelSecurity?     m_security;
    /// <summary>
    /// Set only at the end of PostOpenInit; Dispose reads it to clear QTEMP, and
    /// SupportsMultiMember reads it for the SysVal lookup.
    /// </summary>
    private AdgConnection?          m_parentConnection;

    /// <summary>
    /// Returns null when the connection's provider is some other ISourceProvider.
    /// </summary>
    public static SqlSource? FromConnection(AdgConnection cn)
    {
        return cn.SourceProvider as SqlSource;
    }

    public static String ProcName
    {
        // Resolved once and kept in the static field. It tries the entry assembly name first, then
        // the process name, then the app domain's friendly name, and finally a literal. Each
        // fallback runs only if the step before it threw one of the listed exceptions; a null
        // entry assembly fails as a NullReferenceException and falls through.
        get
        {
            if (s_procName == null)
                try
                {
                    s_procName = Assembly.GetEntryAssembly()!.GetName().Name;
                }
                catch (Exception e) when (e is SecurityException or NullReferenceException)
                {
                    try
                    {
                        s_procName = CurrentProcess.GetAuthoritativeProcessName();
                    }
                    catch (Exception ex) when (ex is SecurityException or NotSupportedException or InvalidOperationException)
                    {
                        try
                        {
                            s_procName = AppDomain.CurrentDomain.FriendlyName;
                        }
                        catch (Exception exc) when (exc is AppDomainUnloadedException or NullReferenceException)
                        {
                            s_procName = "UnknownApp";
                        }
                    }
                }

            return s_procName;
        }
    }

    /// <summary>
    /// Only sets fields; nothing connects until Open.
    /// </summary>
    public SqlSource()
    {
        ConnectionString            = new SqlConnectionStringBuilder();
        m_libl                      = String.Empty;
        m_cSysLibl                  = 0;
        m_qtempConfig               = null;
        m_hashtagSubstitution       = SqlSysVal.DefaultHashtagPrefixSubstitute;
        m_lda                       = null;
        m_security                  = null;
        m_parentConnection          = null;

        m_sqlFileAccess             = null;
    }

    // Destruct
    ~SqlSource()
    {
        // Dispose(false) does nothing here, because every cleanup step sits inside the isDisposing
        // branch.
        Dispose(false);
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Clears QTEMP through the parent connection while the main connection is still open, then
    /// closes both connections and disposes the profile. Close calls this too; a repeated call
    /// finds the fields already null and skips each step.
    /// </summary>
    protected void Dispose(bool isDisposing)
    {
        if (isDisposing)
        {
            // Clean up managed resources
            if (SqlConnection is { State: not ConnectionState.Closed })
            {
                var cn = m_parentConnection;

                // prevent re-entrancy when removing objects from qtemp?
                m_parentConnection = null;
                
                try
                {
                    // ClearQtemp returns at once when cn is null or not open, so a source that
                    // never reached PostOpenInit skips the cleanup.
                    ClearQtemp(cn!);
                }
                catch (Exception e) when (e is dgException or SqlException) // dgException
                {
                    /* do nothing */
                }

                // Only dgException and SqlException from the cleanup are swallowed; any other
                // exception propagates before this close runs.
                SqlConnection.Close();
                SqlConnection = null;
            }

            if (m_sqlFileAccess is { State: not ConnectionState.Closed })
            {
                m_sqlFileAccess.Close();
                m_sqlFileAccess = null;
            }

            // A using block accepts a null profile, and nulling the property inside makes any
            // later call skip it.
            using (SourceProfile) { SourceProfile = null; }
        }
    }


    /// <summary>
    /// Each call opens a new connection whose application name carries the profile's Text, and the
    /// caller owns it.
    /// </summary>
    internal SqlConnection CreateFileDataConnection() => OpenSqlConnection(GetConnectionStringCopy(SourceProfile!.Text), SourceProfile, this);
    /// <summary>
    /// The first read opens and caches the connection; later reads return the same object.
    /// </summary>
    internal SqlConnection FileDataConnection => m_sqlFileAccess ??= CreateFileDataConnection();
    internal SqlConnection? SqlConnection { get; private set; }

    /// <summary>
    /// Opens with the default options and no 5250 exchange, Open Access RPG object or open info.
    /// </summary>
    public void Open(SourceProfile dbName, CancellationToken ct)
    {
        Open(dbName, exchange5250: null, openAccessRpg: null, CYRIVO.DataGate.Providers.OpenOptions.Default, openInfo: null, ct);
    }

    /// <summary>
    /// Common code executed by wrapping rx and ct property methods to obtain a SqlConnection.
    /// The caller is responsible for disposing of the returned SqlConnection.
    /// </summary>
    internal static SqlConnection OpenSqlConnection(SqlConnectionStringBuilder connectionString, SourceProfile dbName, ICancelerProvider? cancelProvider)
    {
        SqlCredential? credential = null;
        SecureString?  auxPassword = default;

        // Throws unless the credential is a user/password credential; uc is used for the rest of
        // the method.
        dbName.Credential.ThrowIfNotUserPassword(out var uc);

        if (uc.IsStarDomainCredential())
        {
            // A star-domain credential switches to integrated security, so no SqlCredential is
            // built and none is assigned below.
            connectionString.IntegratedSecurity = true;
        }
        else
        {
            connectionString.PersistSecurityInfo = false;
            var user = uc.User;
            // Copies the password and makes the copy read-only, because SqlCredential accepts only
            // a read-only SecureString; the profile's own password object is left unchanged.
            auxPassword = uc.Password?.Copy();
            try
            {
                auxPassword?.MakeReadOnly();

                // Allow for 5250 style prompting
                if (Client.Common.Interactive.StarPrompt(String.Format( Strings.Culture, Strings.SqlSource_CredentialPromptFormat, connectionString.DataSource), ref user, out var newPassword))
                {
                    // When the prompt returns a new password, the copy is swapped for it and the
                    // profile's credential is replaced. Open passes its cloned SourceProfile here,
                    // so later connections from CreateFileDataConnection reuse the prompted
                    // values.
                    auxPassword?.Dispose();
                    auxPassword = newPassword;
                    dbName.Credential = new UserPasswordCredential(user!, auxPassword, PasswordType.SecurePassphrase);
                }

                credential = new SqlCredential(user, auxPassword);
            }
            catch
            {
                // Disposes the copy when the prompt or the credential constructor throws; a null
                // copy is allowed in a using block.
                using (auxPassword) { }
                throw;
            }
        }

        // Cancellation is checked only here, after the credentials are resolved and before the
        // connection opens; cn.Open itself never sees the token.
        cancelProvider?.Canceler.ThrowIfCancellationRequested();

        SqlConnection? cn = null;
        try
        {
            cn = new SqlConnection(connectionString.ToString());
            if (!connectionString.IntegratedSecurity)
                cn.Credential = credential;

            cn.Open();
            return cn;
        }
        catch (Exception ex)
        {
            // Every open failure is rethrown as dgEqNOSQLSERVER, with the original exception kept
            // as the inner exception.
            cn?.Dispose();
            throw new dgException(dgErrorNumber.dgEqNOSQLSERVER, ex);
        }
        finally
        {
            using (auxPassword) { }
        }
    }

    /// <summary>
    /// Builds the data source and the encryption settings, opens the main connection, and opens the
    /// file-access connection when ForceAllSessions is set.
    /// </summary>
    public void Open(SourceProfile dbName, IExchange5250 exchange5250, OpenAccessRpg? openAccessRpg, CYRIVO.DataGate.Providers.OpenOptions openOptions, String? openInfo, CancellationToken ct)
    {
        // Multiple Open()s not allowed
        if (IsOpen)
            throw new dgException(dgErrorNumber.dgEINTERNAL);

        // The builder is reset so that settings from an earlier, closed session don't carry over.
        ConnectionString.Clear();
        ConnectionString.ApplicationName =  ProcName + " DG/ADO Object Mgt";
        ConnectionString.WorkstationID =  Environment.MachineName;
        var db = new StringBuilder();

        // Facilitates smo SqlServer naming idiosyncracies
        if (string.IsNullOrWhiteSpace(dbName.Server) || s_lpcNamePrefixes.Any(ln => dbName.Server!.StartsWith(ln, StringComparison.OrdinalIgnoreCase)))
        {
            // No 'Server' or is local: "." etc.
            db.Append(ParseDataSourceInstance(dbName.Server, serverAlias: "(local)"));
        }
        else if (ParseDataSourceInstance(dbName.Server) is { } fragment)
        {
            // remote Hostname\Instance syntax
            if (dbName.Port > 0 && dbName.Port != 5042)
                throw new NotSupportedException(
                    "Host\\Instance Server syntax may not be specified with this provider unless the default Port is used.");

            // The remote instance form ignores ports; for example "host/inst" with port 0 becomes
            // "host\inst", and any port other than 0 or 5042 was rejected just above.
            db.Append(fragment);
        }
        else
        {
            // Port use is specific to this connection profile
            db.Append("tcp:");
            // For example, server "db1" with port 1500 gives "tcp:db1,1500", and port 0 or 5042
            // gives just "tcp:db1".
            db.Append(dbName.Server);

            var port = dbName.Port;
            if (port > 0 && port != 5042)
            {
                db.Append(',');
                db.Append(port.ToString(CultureInfo.InvariantCulture));
            }
        }

        // A local name such as ".\inst" becomes "(local)\inst". A local name with no instance, or
        // an empty server, makes ParseDataSourceInstance return null, which leaves the data source
        // empty.
        ConnectionString.DataSource =  db.ToString();

        // The NoClearText option is refused outright, with a PlatformNotSupportedException as the
        // inner cause.
        if ((dbName.SslOptions & SslOptions.NoClearText) == SslOptions.NoClearText)
            throw new dgException(dgErrorNumber.dgEssNOCLEARTEXT, new PlatformNotSupportedException(Strings.SqlSource_NoClearTextUnenforceable));

        // These flags ask for server certificate checks that this provider does not perform, so
        // any of them makes Open fail.
        const SslOptions NotSupportedServerResponsibilities = SslOptions.AuthName | SslOptions.AuthLocal | SslOptions.AuthPrompt | SslOptions.AuthRevoked;
        if ((dbName.SslOptions & NotSupportedServerResponsibilities) != 0)
            throw new dgException(dgErrorNumber.dgEssCERTAUTHORITY, new PlatformNotSupportedException(Strings.SqlSource_ServerCertAccessNotSupported));

        // Encryption is on when either Request or Require is set.
        ConnectionString.Encrypt = (dbName.SslOptions & (SslOptions.Request | SslOptions.Require)) != 0;
        // The server certificate is validated only when AuthDns or CASigned is set; otherwise it
        // is trusted without checks.
        ConnectionString.TrustServerCertificate = (dbName.SslOptions & (SslOptions.AuthDns | SslOptions.CASigned)) == 0;
        // Only the sign of the timeout is used here, turning pooling on or off; the timeout value
        // itself is not applied.
        ConnectionString.Pooling = dbName.PoolingTimeout > 0;

        ConnectionString.TypeSystemVersion = "Latest";

        // A clone is stored, so later edits to the caller's profile, and a credential replaced
        // after a prompt, affect only this source's copy.
        SourceProfile = (SourceProfile)dbName.Clone();
        var cnsb = GetConnectionStringCopy(SourceProfile.Text);

        // The canceler must be set before OpenSqlConnection, which checks it through this object.
        SetCanceler(ct);
        SqlConnection = OpenSqlConnection(cnsb, SourceProfile, this);

        if ((openOptions & CYRIVO.DataGate.Providers.OpenOptions.ForceAllSessions) == CYRIVO.DataGate.Providers.OpenOptions.ForceAllSessions)
            m_sqlFileAccess = CreateFileDataConnection();

        // OpenOptions is recorded only after the connection opened without error.
        OpenOptions    = openOptions;
    }

    private static readonly string[]  s_lpcNamePrefixes = { "*local", "(local)", "." };
    /// <summary>
    /// Returns "server\instance" only when the string holds exactly one '\' or '/' with at least
    /// one character after it; a given serverAlias replaces the host part. For example, "srv/inst"
    /// gives "srv\inst", while "srv\a\b" and "srv\" both give null.
    /// </summary>
    private string? ParseDataSourceInstance(string? dsStr, string? serverAlias = null)
    {
        char[]  alterDelims = { '\\', '/' };
        if (!string.IsNullOrEmpty(dsStr))
        {
            var instanceStart = dsStr.IndexOfAny(alterDelims);
            if (instanceStart != -1 && instanceStart+1 < dsStr.Length)
            {
                var instanceWithDelim = dsStr.Substring(instanceStart);
                if (!string.IsNullOrWhiteSpace(instanceWithDelim) && instanceWithDelim.Substring(1).IndexOfAny(alterDelims) == -1)
                {
                    if (serverAlias == null)
                        serverAlias = dsStr.Substring(0, instanceStart);
                        
                    return serverAlias + "\\" + instanceWithDelim.Substring(1);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Must have AdgConnection so not open during SourceProfile constructor
    /// </summary>
    private void ClearQtemp(AdgConnection cn)
    {
        // Returns early when QTEMP is not configured or cn is missing or not open.
        if (string.IsNullOrEmpty(m_qtempConfig) || cn == null || cn.State != ConnectionState.Open)
            return;

        using var qtemp = new SqlDirectory(cn, "QTEMP", null);

        var deleteList = new List<SqlObject>();
        foreach (var obj in qtemp.Enumerator.Cast<SqlObject>())
        {
            // Non-physical files are removed during the enumeration itself; every other object is
            // collected and removed only after the enumeration ends.
            if (obj is SqlFileObject { AdgSubType: not AdgSubTypes.Physical } sqlFileObj)
            {
                // We want to delete any non-physical files in QTEMP on an agressive interval
                using (sqlFileObj)
                    sqlFileObj.Remove();
                continue;
            }

            deleteList.Add(obj);
        }

        foreach (var subobj in deleteList)
            using (subobj)
                subobj.Remove();
    }

    public void PostOpenInit(AdgConnection cn)
    {
        // Rebuilds the library list, validates the QTEMP setting and reads the hashtag prefix, all
        // from SysVal through the given connection.
        using (var sysVal = new SqlSysVal(cn, null))
        {
            // We need to know cSystemLibs for compatibility with SysVal programs
            m_cSysLibl = 0;

            // For example, system libraries A and B with user library C build "A,B,C,", which is
            // trimmed to "A,B,C" with m_cSysLibl set to 2.
            var libl = sysVal.SystemLibraryList.Aggregate(new StringBuilder(), (StringBuilder sb, string s) =>
                {
                    m_cSysLibl++;
                    sb.Append(s);
                    sb.Append(',');
                    return sb;
                });

            sysVal.UserLibraryList.Aggregate(libl, (StringBuilder sb, string s) =>
                {
                    sb.Append(s);
                    sb.Append(',');
                    return sb;
                });

            /* Trim last comma */
            if (libl.Length > 0) // can not be negative; min is 0
                libl.Length -= 1;

            m_libl = libl.ToString();
            // Set to empty first, so that a missing or non-existent SysVal library leaves QTEMP
            // handling off.
            m_qtempConfig = string.Empty;

                // If there is a SYSVAL specified, it must exist and be accessible to the provider.
                var qtempConfig = sysVal.QTempLibrary;
                if (!string.IsNullOrEmpty(qtempConfig) && DatabaseExists(qtempConfig!))
                    m_qtempConfig = qtempConfig;

                m_hashtagSubstitution = sysVal.HashtagPrefixSubtitute;

        }


        // QTEMP is cleared before m_parentConnection is set, so the parent connection is recorded
        // only after this first cleanup has run.
        ClearQtemp(cn);
        m_parentConnection = cn;
    }

    public void Close()
    {
        // Close and Dispose do the same work.
        Dispose();
    }

    internal String GetCurrentLibl(out Int32 cSysLibs)
    {
        cSysLibs = m_cSysLibl;
        return m_libl;
    }

    /// <summary>
    /// For example, "B,C" with one system library becomes "A,B,C" with two; an empty list becomes
    /// just "A".
    /// </summary>
    internal void PrependSysLibl(String lib)
    {
        if (!String.IsNullOrEmpty(m_libl))
            lib += ",";

        m_libl = lib + m_libl;
        m_cSysLibl++;
    }

    internal String? GetQtempConfig() => m_qtempConfig;

    /// <summary>
    /// A null list is treated as empty, which leaves only the system libraries in place.
    /// </summary>
    public void ChangeCurrentLibl(String[]? newLibl)
    {
        if (newLibl == null)
            newLibl = Array.Empty<String>();

        // Check for empty SQL library names and commas
        if (newLibl.Any(l => string.IsNullOrEmpty(l)) || newLibl.Any(l => -1 != l.IndexOf(",", StringComparison.Ordinal)))
            throw new dgException(dgErrorNumber.dgEaINVARG);

        // The limit of 250 counts only the new user libraries, not the system ones kept in front.
        if (newLibl.Length > 250)
            throw new dgException(dgErrorNumber.dgEdbMAXLIBL);

        // Index from after system libl to end of this.m_libl
        var cCommas = 0;
        // Counts characters before the m_cSysLibl-th comma. For example, "A,B,C" with 2 system
        // libraries counts 'A', ',' and 'B', which gives 3, so sysLibl becomes "A,B,". With 0
        // system libraries no character passes and sysLibl is empty.
        var cLen = m_libl.Count(c =>
        {
            if (c == ',')
                cCommas++;
            return cCommas < m_cSysLibl;
        });
        var sysLibl = cLen > 0 ? m_libl.Substring(0, cLen) + "," : String.Empty;

        // Appends each new library followed by a comma and then drops the final comma; with no new
        // libraries, "A,B," becomes "A,B".
        m_libl = newLibl.Aggregate(new StringBuilder(sysLibl), (sb, s) => { sb.Append(s); sb.Append(','); return sb; },
            sb => sb.Length > 0 ? sb.Remove(sb.Length - 1, 1).ToString() : sb.ToString());
    }

    public bool IsOpen => SqlConnection != null && SqlConnection.State == ConnectionState.Open;

    public SourceProfile? SourceProfile { get; private set; }

    public String ServerUser
    {
        get
        {
            // Reading DatabaseAttributes throws if the attributes are not cached yet and the
            // source is not open.
            var proxyName = DatabaseAttributes.ProxyName;
            if (!String.IsNullOrEmpty(proxyName))
            {
                int iPos = proxyName!.IndexOf(",", StringComparison.Ordinal);
                // Returns the text before the first comma; a proxy name with no comma falls
                // through to "(not available)" rather than to the credential's user.
                if (iPos != -1)
                    return proxyName.Substring(0, iPos);
            }
            else if (SourceProfile?.Credential is UserPasswordCredential uc)
                return uc.User!;

            return "(not available)";
        }
    }

    public TimeSpan IdleTime { get; set; }

    public DatabaseAttributes DatabaseAttributes
    {
        get => GetSqlDatabaseAttributes(() => SqlConnection!.CreateCommand());
    }

    /// <summary>
    /// Fetched once and cached; the first call needs an open source, and later calls return the
    /// cached value even after the source closes.
    /// </summary>
    internal SqlDatabaseAttributes GetSqlDatabaseAttributes(Func<SqlCommand> commandProviderDelegate)
    {
        if (m_dbAttr == null)
        {
            if (!IsOpen)
                throw new InvalidOperationException(Strings.SqlSource_DbAttrInvalidOpExcMsg);

            using var cmd = commandProviderDelegate();
            m_dbAttr = new SqlDatabaseAttributes(cmd);
        }

        return m_dbAttr;
    }

    /// <summary>
    /// Always reports that no reset took place.
    /// </summary>
    public bool ResetConnection() => false;

    /// <summary>
    /// Checks that the object is a file of a supported subtype, then returns a print file, a bulk
    /// writer or a row-based SqlFileData, in that order.
    /// </summary>
    public IFileData? MakeFileDataProvider(IFileObject fileObj, String memberName, AccessMode mode, FileOpenAttr openAttr, ref AdgDataSet ds)
    {
        if (fileObj is not SqlFileObject sqlFileObj)
            throw new ArgumentException(Strings.SqlSource_SqlFileObjectRequired, nameof(fileObj));

        if (sqlFileObj.AdgObjectType != AdgObjectTypes.File)
            throw new dgException(dgErrorNumber.dgEaNOFILE);

        if (sqlFileObj.AdgSubType is not (AdgSubTypes.Join or AdgSubTypes.NetPrint or AdgSubTypes.Physical or AdgSubTypes.SqlLogical))
            throw new dgException(dgErrorNumber.dgEcINVFILETYPE);

        // When the caller passes no data set, one is built from these attributes and handed back
        // through ref, even when a print file is returned below.
        var fileAttr = sqlFileObj.FileAttr;
        
        // If none has been specified get the correct one for Sql Data of files.
        if( ds == null )
            ds = new GenericSqlDataSet(typeof(GenericAdgDataSet).ToString(), fileAttr, DataSetOptions.FieldsAsAttributes);

        // NetPrint file
        if (sqlFileObj.AdgSubType == AdgSubTypes.NetPrint)
            return new PrintFile(sqlFileObj.PrintCreationAttr);

        // The bulk writer is chosen only when a nonzero blocking factor was given explicitly, the
        // mode is a write-cache mode, and the application default enables bulk copy; every other
        // case falls through to SqlFileData.
        if (openAttr.ContainsKey(nameof(FileOpenAttr.BlockingFactor)) && openAttr.BlockingFactor != 0)
        {
            if (mode == AccessMode.WriteCache || mode == AccessMode.WriteCacheArrival)
            {
                if (AdgFactory.AppUseBulkCopyByDefault)
                    return new SqlBulkWriteFileData(fileAttr);
            }
        }

        return new SqlFileData(ds);
    }
    public IChannelSecurity? ChannelSecurity
    {
        // Created on the first read and then reused.
        get => m_security ??= new SqlChannelSecurity(this);
    }

    /// <summary>
    /// Both Encoder and Decoder are null, so no custom character conversion is offered.
    /// </summary>
    public Encoder? Encoder => null;
    public Decoder? Decoder => null;

    /// <summary>
    /// The SysVal lookup runs through the parent connection that PostOpenInit set, and it is passed
    /// as the delegate to the caching call.
    /// </summary>
    public bool SupportsMultiMember => m_parentConnection.GetSupportsMultiMemberCached(() =>
    {
        using (var sysVal = new SqlSysVal(m_parentConnection, null))
            return sysVal.EnableMultimemberFiles;
    });


    /// <summary>
    /// The session ID comes from the cached database attributes, so the delegate is used only on
    /// the first call.
    /// </summary>
    internal Int32 GetSessionID(Func<SqlCommand> commandProviderDelegate)
    {
        return GetSqlDatabaseAttributes(commandProviderDelegate).SessionID;
    }

    internal SqlConnectionStringBuilder ConnectionString { get; }

    /// <summary>
    /// Copies each key through IDictionary and skips any key the new builder rejects with
    /// ArgumentException. For example, process "App" with JobId "J1" gives the application name
    /// "DG:App:J1".
    /// </summary>
    internal SqlConnectionStringBuilder GetConnectionStringCopy(String? JobId)
    {
        var cloned = new SqlConnectionStringBuilder();
        System.Collections.IDictionary srcDict = ConnectionString;

        System.Collections.IDictionary ownDict = cloned;
        foreach (var key in srcDict.Keys)
        {
            try
            {
                ownDict[key] = srcDict[key];
            }
            catch (ArgumentException)
            {
            }
        }

        cloned.ApplicationName = "DG:" + ProcName;
        if (!string.IsNullOrEmpty(JobId))
        {
            cloned.ApplicationName += ":" + JobId;
        }


        return cloned;
    }

    internal byte[] LocalDataArea
    {
        get
        {
            // Built on the first read, filled with blanks encoded by Encoding.Default, and reused
            // afterwards.
            if (m_lda == null)
            {
                m_lda = new byte[2000];
                PadEncodedCharArray(m_lda, 0, ' ');
            }

            return m_lda;
        }
    }

    public CancellationToken Canceler { get; private set; }

    /// <summary>
    /// Simply seeds Canceler to make it usable by querystream implementations
    /// </summary>
    public void SetCanceler(CancellationToken ct) => Canceler = ct;

    /// <summary>
    /// Same as StringUtils.MakeEncodedBlanks but only the Encoding is Default
    /// </summary>
    internal static void PadEncodedCharArray(Byte[] aBytes, Int32 offset, Char padChar)
    {
        // Fills aBytes from offset to the end with padChar encoded by Encoding.Default.
        var cLen = aBytes.Length - offset;

        var blanks = new Char[cLen];
        CStringUtils.Memset(blanks, padChar);

        var encoder = Encoding.Default.GetEncoder();
        var charsUsed = 0;
        Int32 cChars;
        int bytesUsed;
        do
        {
            offset += charsUsed;
            cLen   -= charsUsed;

            cChars = blanks.Length;

            // Prevent encoding attempt of strings that would epic fail
            while (encoder.GetByteCount(blanks, 0, cChars, flush: true) > cLen)
                --cChars;

            bytesUsed = encoder.GetBytes(blanks, 0, cChars, aBytes, offset, flush: true);
            // The byte count stands in for charsUsed, so the next pass starts right after the
            // bytes already written. The loop stops when the range is full or when nothing more
            // fits.
            charsUsed = bytesUsed;
        }
        while (bytesUsed < cLen /* need more input*/ && charsUsed > 0);
    }


    public void StartTransaction(TransactionLevel level, TransactionAttributes attr, string name, string options)
    {
    }

    public void EndTransaction()
    {
    }

    public void Commit(string transactionName)
    {
    }

    public void Rollback()
    {
    }

    public bool DatabaseExists(string dbname)
    {
        // Once QTEMP is configured, the name QTEMP, bracketed or not, always counts as existing
        // without a query.
        if (!string.IsNullOrEmpty(GetQtempConfig()) && "QTEMP".Equals(PathHelper.Unbracketed(dbname), StringComparison.OrdinalIgnoreCase))
            return true;

        // NB: Must check if dbname is in master.sys.databases and not just where HAS_DBACCESS because the database could exist on a different configured server.
        string command = "select 1 from sys.databases where name = '" + PathHelper.Unbracketed(dbname)?.Replace("'", "''") + "'";
        // Runs on the main connection against master, using the current Canceler, and returns true
        // when any row comes back; single quotes in the name were doubled above.
        return new SingleDatabaseCommand(SqlConnection!, "master", command, CommandBehavior.SingleRow, CommandType.Text).ExecFunction(Canceler, rdr => rdr.HasRows);
    }

    public bool TryGetHashtagPrefixSub(out string sub)
    {
        sub = m_hashtagSubstitution;
        // Reports success only for a non-empty substitute; the out value is set in every case.
        return !string.IsNullOrEmpty(sub);
    }

    /// <summary>
    /// Holds the options from the last successful Open.
    /// </summary>
    public CYRIVO.DataGate.Providers.OpenOptions OpenOptions { get; private set; }
};

}
