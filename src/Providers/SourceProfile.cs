/*
 * Keeps one set of connection settings in private fields that stay writable until MakeReadOnly
 * locks them; every setter calls CheckReadOnly first. There are three ways to persist the
 * settings. Materialize and Externalize read and write named keys through an
 * ISourceProfilePersister. The ISerializable constructor and GetObjectData wrap a
 * SerializationInfo in the nested SISerializer and reuse those same two methods. ISimpleSerializer
 * writes a fixed binary layout to a stream. In every path the credential stores itself next to the
 * profile's own fields. Copy, Equals and GetHashCode all walk the same field list, so a new field
 * has to be added to each of them.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Text;

using Microsoft.Win32;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using CYRIVO.DataGate.DataLink.Text;

using System.ComponentModel;
#endregion

namespace CYRIVO.DataGate.Providers
{
    /// <summary>
    /// The profile owns the credential in m_creds. Copies clone it, assigning Credential disposes
    /// the old one, and Dispose releases it and sets the field to null.
    /// </summary>
    [Serializable]
    public sealed class SourceProfile : OneWayMakeImmutable, IDisposable, ISimpleSerializer, ISerializable, IPersistentSourceProfile, ICloneable, IEquatable<SourceProfile>
    {
        #region External serialization

        /// <summary>
        /// Key names that Externalize writes and Materialize reads back. Renaming a key means
        /// values stored under the old name are no longer found, so the default is used instead.
        /// </summary>
        internal const string DATABASENAME = "DatabaseName";
        internal const string SERVERNAME = "ServerName";                    // Server name/address
        internal const string SERVERLABEL = "ServerDatabaseName";           // Server label
        internal const string PLATFORMATTR = "ServerInstalledDir";          // Platform
        internal const string TEXT = "Text";                                // Text
        internal const string INITLIBL = "InitialLibl";                     // Initial library list
        internal const string PORT = "Port";                                // non default port

        /// <summary>
        /// The value stored under this key is the whole int; PoolingTimeout exposes only its lowest
        /// byte.
        /// </summary>
        internal const string QUALIFIER = "Qualifier";                      // Pooling timeout

        // --- obsolete
        internal const string FORCEDCODEPAGE = "ForcedClientCodepage";
        /// <summary>
        /// ALTENCODING holds the encoding name. The two props keys hold dictionaries that this
        /// encoding converts to and from transform properties, so they only make sense together
        /// with the name.
        /// </summary>
        internal const string ALTENCODING = "AltEncoding";
        internal const string ALTDECODEPROPS = "AltDecoderProps";
        internal const string ALTENCODEPROPS = "AltEncoderProps";

        /// <summary>
        /// SSLOPTIONS is stored as an int, not as the enum.
        /// </summary>
        internal const string SSLOPTIONS = "SslOptions";
        internal const string SSLCERTIFICATENAME = "SslCertificateName";
        internal const string KERBEROSSPN = "KerberosSPN";

        #endregion

        /// <summary>
        /// Empty means no registered name. Serialization temporarily writes STARANONYMOUS in its
        /// place and maps it back afterwards.
        /// </summary>
        public string DatabaseName { get; private set; }      // This is the DG 'SPCn'

        /// <summary>
        /// Unlike the public setters, this does not call CheckReadOnly, so it also renames a
        /// read-only profile.
        /// </summary>
        internal void SetDbName(string name)
        {
            DatabaseName = name;
        }

        #region OneWayMakeImmutable
        /// <summary>
        /// Passes the lock on to the credential when the credential supports it, so a locked
        /// profile can't be changed through Credential either.
        /// </summary>
        protected override void OnMadeReadOnly()
        {
            (m_creds as OneWayMakeImmutable)?.MakeReadOnly();
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Disposes the credential when it implements IDisposable and sets m_creds to null. After
        /// that, Credential, ToString with a server, GetHashCode, Copy and the Password setter
        /// fail, while the plain properties still work.
        /// </summary>
        public void Dispose()
        {
            using (var creds = m_creds as IDisposable)
            {
                creds?.Dispose();
                m_creds = null;
            }
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IPersistentSourceProfile

        /// <summary>
        /// The two platform values treated as SQL platforms. They also form the start of
        /// KnownPlatformAttrs.
        /// </summary>
        private static readonly string[] s_sqlPlatforms = { SQLOLEDBPLATFORM, SQLCLIENTPLATFORM };

        /// <summary>
        /// Returns null when no encoding name is given or GetAltEncoding returns null. Otherwise it
        /// reads the stored dictionary, or an empty one when the key is absent, and lets the
        /// encoding rebuild the transform properties from it.
        /// </summary>
        private ITransformProperties GetEncodingProps(ISourceProfilePersister ser, string propName, string encName)
        {
            ITransformProperties props = null;
            if (!string.IsNullOrEmpty(encName))
            {
                var enc = AltEncoding.GetAltEncoding(encName);
                if (enc != null)
                {
                    var defaultVal = new Dictionary<string, object>();
                    var d = ser.GetValue(propName, defaultVal) as Dictionary<string, object>;
                    props = enc.TransformPropertiesFromDictionary(d);
                }
            }
            return props;
        }

        /// <summary>
        /// Replaces every setting from the persister. A new UserPasswordCredential loads itself
        /// first through the same persister and data protector. Each missing key falls back to the
        /// same value the public constructor uses, e.g. port 5042, qualifier 0, code page -1. The
        /// encoding name has to be read before the two property sets because GetEncodingProps uses
        /// it to pick the encoding.
        /// </summary>
        void IPersistentSourceProfile.Materialize(ISourceProfilePersister ser, IDataProtector dp)
        {
            // A locked profile can't be reloaded. The deserialization constructor calls this
            // before it locks the profile.
            if (IsReadOnly) throw new InvalidOperationException();

            m_creds = new UserPasswordCredential();
            (m_creds as IPersistentSourceProfile).Materialize(ser, dp);

            m_krb5Spn = (string)ser.GetValue(KERBEROSSPN, string.Empty);

            // The default is passed as an int and the result is read as an int before the cast to
            // the enum. This bypasses the checks in the SslOptions setter.
            m_sslOptions = (SslOptions)(int)ser.GetValue(SSLOPTIONS, (int)SslOptions.None);
            m_sslCertName = (string)ser.GetValue(SSLCERTIFICATENAME, string.Empty);

            m_server = (string)ser.GetValue(SERVERNAME, string.Empty);
            m_label = (string)ser.GetValue(SERVERLABEL, string.Empty);
            m_platformAttribute = (string)ser.GetValue(PLATFORMATTR, string.Empty);
            m_text = (string)ser.GetValue(TEXT, string.Empty);
            m_initialLibl = (string)ser.GetValue(INITLIBL, string.Empty);
            m_port = (int)ser.GetValue(PORT, 5042);
            m_qualifier = (int)ser.GetValue(QUALIFIER, 0);

            m_obsoleteForcedClientCodePage = (int)ser.GetValue(FORCEDCODEPAGE, -1);
            m_altEncoding = (string)ser.GetValue(ALTENCODING, string.Empty);
            m_altDecoderProps = GetEncodingProps(ser, ALTDECODEPROPS, m_altEncoding);
            m_altEncoderProps = GetEncodingProps(ser, ALTENCODEPROPS, m_altEncoding);
        }

        /// <summary>
        /// The key is always written. When GetAltEncoding returns null for the name, an empty
        /// dictionary is stored; otherwise the encoding turns value into a dictionary.
        /// </summary>
        private void SetEncodingProps(ISourceProfilePersister ser, string propName, string encName, ITransformProperties value)
        {
            var enc = AltEncoding.GetAltEncoding(encName);
            var d = new Dictionary<string, object>();
            if (enc != null) d = enc.DictionaryFromITransformProps(value);
            ser.SetValue(propName, d);
        }

        /// <summary>
        /// Writes the same keys Materialize reads, credential first. There is no IsReadOnly check,
        /// so a locked profile can still be saved. If the persister reports itself invalid, the
        /// dgEdbREGDENIED error is thrown before anything is written.
        /// </summary>
        void IPersistentSourceProfile.Externalize(ISourceProfilePersister ser, IDataProtector dp)
        {
            if (!ser.IsValid) throw new dgException(dgErrorNumber.dgEdbREGDENIED);        // Invalid security

            (m_creds as IPersistentSourceProfile).Externalize(ser, dp);

            ser.SetValue(KERBEROSSPN, m_krb5Spn);

            ser.SetValue(SSLOPTIONS, (int)m_sslOptions);
            ser.SetValue(SSLCERTIFICATENAME, m_sslCertName);

            ser.SetValue(SERVERNAME, m_server);
            ser.SetValue(SERVERLABEL, m_label);
            ser.SetValue(PLATFORMATTR, m_platformAttribute);
            ser.SetValue(INITLIBL, m_initialLibl);
            ser.SetValue(TEXT, m_text);
            ser.SetValue(PORT, m_port);
            ser.SetValue(QUALIFIER, m_qualifier);

            // The name is written before the two property sets, matching the order Materialize
            // needs to resolve the encoding.
            ser.SetValue(ALTENCODING, m_altEncoding);
            SetEncodingProps(ser, ALTDECODEPROPS, m_altEncoding, m_altDecoderProps);
            SetEncodingProps(ser, ALTENCODEPROPS, m_altEncoding, m_altEncoderProps);
        }
        #endregion

        #region ISourceProfile implementation
        /// <summary>
        /// Every text setting starts as an empty string rather than null. The port is 5042 and
        /// there are no encoding properties. Materialize uses these same values as its defaults.
        /// </summary>
        public SourceProfile() // Public ctor to make an 'empty' Source Profile
        {
            m_creds = new UserPasswordCredential();

            m_krb5Spn = string.Empty;

            m_sslOptions = SslOptions.None;
            m_sslCertName = string.Empty;

            m_server = string.Empty;
            m_label = string.Empty;
            m_platformAttribute = string.Empty;
            m_text = string.Empty;
            m_initialLibl = string.Empty;
            m_port = 5042;
            m_qualifier = 0;
            m_obsoleteForcedClientCodePage = -1;
            m_altEncoding = string.Empty;
            m_altDecoderProps = null;
            m_altEncoderProps = null;
        }

        /// <summary>
        /// A null source copies a fresh empty profile. Copy replaces the credential created here
        /// with a clone of the source's credential, so the source must not be disposed. The result
        /// is writable even when sp is locked.
        /// </summary>
        public SourceProfile(SourceProfile sp) // copy ctor
        {
            m_creds = new UserPasswordCredential();
            Copy(this, sp ?? new SourceProfile());
        }
        #endregion

        #region ISerialize implementation

        /// <summary>
        /// The name falls back to STARANONYMOUS when info is null or has no name entry; both cases
        /// raise SystemException subclasses. The finally block maps that back to empty and always
        /// locks the profile, even when Materialize throws part-way.
        /// </summary>
        protected SourceProfile(SerializationInfo info, StreamingContext ctx) // Internal constructor used for deserialization
        {
            try
            {
                if (info == null) throw new NullReferenceException();
                DatabaseName = info.GetString(DATABASENAME);
            }
            catch (SystemException)
            {
                // SPCn: Anonymous (not part of registry db)
                DatabaseName = STARANONYMOUS;
            }

            try
            {
                // The specified context may have provided a dp.
                var dp = ctx.Context as IDataProtector;
                // A data protector passed in the streaming context is used first; otherwise
                // ProtectedDataDP.NewCurrentUser supplies one.
                if (dp == null)
                {
                    dp = ProtectedDataDP.NewCurrentUser();
                }

                (this as IPersistentSourceProfile).Materialize(new SISerializer(info, DatabaseName), dp);
            }
            finally
            {
                // GetObjectData stores profiles without a name under STARANONYMOUS, so it is
                // turned back into the empty name here.
                if (DatabaseName == STARANONYMOUS) DatabaseName = string.Empty;
                MakeReadOnly();
            }

        }
        /// <summary>
        /// An empty name is written as STARANONYMOUS, and the finally block resets it to empty, so
        /// the profile's name looks unchanged even when writing fails. The private DatabaseName
        /// setter does no lock check, so this also works on a locked profile.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            if (string.IsNullOrEmpty(DatabaseName)) DatabaseName = STARANONYMOUS;

            try
            {
                info.AddValue(DATABASENAME, DatabaseName);

                // The specified context may have provided a dp.
                var dp = context.Context as IDataProtector;
                if (dp == null)
                {
                    dp = ProtectedDataDP.NewCurrentUser();
                }

                (this as IPersistentSourceProfile).Externalize(new SISerializer(info, DatabaseName), dp);
            }
            finally
            {
                if (DatabaseName == STARANONYMOUS) DatabaseName = string.Empty;
            }
        }
        #endregion ISerialize impl

        #region ISimpleSerializer implementation
        /// <summary>
        /// Writes the fields in a fixed order: the strings and ints, then the encoding name, then
        /// two flags (encoder props present, then decoder props present), then the encoder props
        /// before the decoder props. The credential appends its own data last. Deserialize must
        /// read in exactly this order. The writer leaves ostream open so the credential can keep
        /// writing to it. DatabaseName and the code page field are not part of this layout. Null
        /// strings in these fields make BinaryWriter throw.
        /// </summary>
        void ISimpleSerializer.Serialize(Stream ostream)
        {
            using (var writer = new BinaryWriter(ostream, Encoding.Unicode, true))
            {
                writer.Write(m_krb5Spn);
                writer.Write((int)m_sslOptions);
                writer.Write(m_sslCertName);

                writer.Write(m_server);
                writer.Write(m_label);
                writer.Write(m_platformAttribute);
                writer.Write(m_initialLibl);
                writer.Write(m_text);
                writer.Write(m_port);
                writer.Write(m_qualifier);

                writer.Write(m_altEncoding);
                // Declares both flags and sets only isDprops here. The next line sets isEprops
                // from the encoder props. Example: decoder props only writes false and then true.
                bool isEprops, isDprops = isEprops = (m_altDecoderProps != null);
                isEprops = (m_altEncoderProps != null);
                writer.Write(isEprops);
                writer.Write(isDprops);

                AltEncoding a = null;
                // The encoding is looked up only when there are props to write, so an unknown name
                // without props still serializes.
                if (isEprops | isDprops)
                    a = AltEncoding.GetAltEncoding(m_altEncoding);      // throws if this altEncodingName not correct
                if (isEprops)
                    a.TransformPropertiesToStream(m_altEncoderProps, writer);
                if (isDprops)
                    a.TransformPropertiesToStream(m_altDecoderProps, writer);
            }

            (m_creds as ISimpleSerializer)?.Serialize(ostream);
        }

        /// <summary>
        /// Mirrors Serialize and fails on a locked profile. A false flag leaves the matching props
        /// null. The credential is not replaced; it reads its own data from where this reader
        /// stopped, which is why istream is left open.
        /// </summary>
        void ISimpleSerializer.Deserialize(Stream istream)
        {
            CheckReadOnly();

            using (var reader = new BinaryReader(istream, Encoding.Unicode, true))
            {
                m_krb5Spn = reader.ReadString();
                m_sslOptions = (SslOptions)reader.ReadInt32();
                m_sslCertName = reader.ReadString();

                m_server = reader.ReadString();
                m_label = reader.ReadString();
                m_platformAttribute = reader.ReadString();
                m_initialLibl = reader.ReadString();
                m_text = reader.ReadString();
                m_port = reader.ReadInt32();
                m_qualifier = reader.ReadInt32();

                m_altEncoding = reader.ReadString();
                var isEprops = reader.ReadBoolean();
                var isDprops = reader.ReadBoolean();

                AltEncoding a = null;
                if (isEprops | isDprops)
                    a = AltEncoding.GetAltEncoding(m_altEncoding);      // throws if this altEncodingName not correct

                m_altEncoderProps = isEprops ? a.TransformPropertiesFromStream(reader) : null;
                m_altDecoderProps = isDprops ? a.TransformPropertiesFromStream(reader) : null;
            }
            (m_creds as ISimpleSerializer)?.Deserialize(istream);
        }
        #endregion ISimpleSerializer

        #region Legacy

        #region ISourceProfile

        /// <summary>
        /// The static legacy members and constructors below only forward to the DatabaseName type.
        /// </summary>
        [Obsolete("Please use CYRIVO.DataGate.Providers.DatabaseName.GetNames method instead.")]
        public static string[] GetNames(bool publicDbs)
        {
            return CYRIVO.DataGate.Providers.DatabaseName.GetNames(publicDbs);
        }

        [Obsolete("Please use CYRIVO.DataGate.Providers.DatabaseName.Register method instead.")]
        public static SourceProfile Register(SourceProfile sp, string dbName)
        {
            return CYRIVO.DataGate.Providers.DatabaseName.Register(sp, dbName);
        }

        [Obsolete("Please use CYRIVO.DataGate.Providers.DatabaseName.Unregister method instead.")]
        public static void Unregister(string dbName)
        {
            CYRIVO.DataGate.Providers.DatabaseName.Unregister(dbName);
        }

        [Obsolete("Please use CYRIVO.DataGate.Providers.DatabaseName.ToSourceProfile method instead.")]
        public SourceProfile(string dbName)
            : this(dbName, true)
        { }

        /// <summary>
        /// DatabaseName.ToSourceProfile builds the profile and the copy constructor then copies it,
        /// so the result is a separate, writable profile.
        /// </summary>
        [Obsolete("Please use CYRIVO.DataGate.Providers.DatabaseName.ToSourceProfile method instead.")]
        public SourceProfile(string dbName, bool readRegistry)
            : this(CYRIVO.DataGate.Providers.DatabaseName.ToSourceProfile(dbName, readRegistry))
        { }

        /// <summary>
        /// Copies sp, or an empty profile when sp is null, and renames the copy to NewName.
        /// </summary>
        [Obsolete("Please use CYRIVO.DataGate.Providers.DatabaseName.FromSourceProfile method instead.")]
        public SourceProfile(string NewName, SourceProfile sp)
            : this(sp)
        {
            SetDbName(NewName);
        }
        /// <summary>
        /// Works only when Credential is a UserPasswordCredential; any other credential type throws
        /// NotSupportedException. The setter stores an empty string for null.
        /// </summary>
        [Obsolete("Please use Credential.UserName property instead.")]
        public string User
        {
            get // Only makes sense for UserPasswordCredential
            {
                if (Credential is UserPasswordCredential credential)
                {
                    return credential.User; ;
                }
                throw new NotSupportedException();
            }
            set
            {
                CheckReadOnly();
                // Only makes sense for UserPasswordCredential
                if (Credential is UserPasswordCredential credential)
                {
                    credential.User = value ?? String.Empty;
                    return;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Copies the plain string into a new SecureString one character at a time; null becomes an
        /// empty password. The disposal check comes before CheckReadOnly, so a disposed, locked
        /// profile reports that it was disposed.
        /// </summary>
        [Obsolete("Use of this property increases the risk of exposing user credential secrets in your application. Consider using Credential.SecurePassword property instead.")]
        public string Password
        {
            set
            {
                if (m_creds == null) throw new ObjectDisposedException("SourceProfile");

                CheckReadOnly();
                // Only makes sense for UserPasswordCredential
                if (Credential is UserPasswordCredential credential)
                {
                    SecureString secstr = new SecureString();
                    string pwdstr = value ?? String.Empty;
                    for (int i = 0; i < pwdstr.Length; i++)
                    {
                        char c = pwdstr[i];
                        secstr.AppendChar(c);
                    }
                    credential.Password = secstr;
                    return;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// This setter does not call CheckReadOnly. Whether a locked profile rejects the change
        /// depends on the credential, which OnMadeReadOnly locks when it can.
        /// </summary>
        [Obsolete("Please use UserPasswordCredential.PasswordType instead.")]
        public PasswordType PasswordType  // Only makes sense for UserPassword
        {
            get
            {
                if (Credential is UserPasswordCredential credential)
                {
                    return credential.PasswordType;
                }
                throw new NotSupportedException();
            }
            set
            {
                if (Credential is UserPasswordCredential credential)
                {
                    credential.PasswordType = value;
                    return;
                }
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// An array view of InitialLibraryList. Empty entries are dropped on read, so an assigned
        /// array can come back shorter.
        /// </summary>
        [Obsolete("Please use InitialLibraryList property instead.")]
        public string[] InitialLibl
        {
            get
            {
                return InitialLibraryList.ToArray();
            }
            set
            {
                InitialLibraryList = value;
            }
        }
        /// <summary>
        /// Reads and writes the whole stored int, while PoolingTimeout only touches its low byte.
        /// </summary>
        [Obsolete("Please use SourceProfile.PoolingTimeout instead.")]
        public int Qualifier
        {
            get
            {
                return m_qualifier;
            }
            set
            {
                CheckReadOnly();
                m_qualifier = value;
            }
        }

        #endregion ISourceProfile

        #region Obsolete
        /// <summary>
        /// This is -1 unless Materialize loaded a stored value or Copy brought one over from
        /// another profile.
        /// </summary>
        [Obsolete("Don't use this.")]
        internal int ForcedClientCodepage
        {
            get
            {
                return m_obsoleteForcedClientCodePage;
            }
            private set
            {
                m_obsoleteForcedClientCodePage = value;
            }
        }
        #endregion Obsolete

        // Note: m_obsoleteForcedClientCodePage was replacement for obsolete string "ForcedClientCodepage"
        private int m_obsoleteForcedClientCodePage;

        #endregion Obsolete

        #region Implementation
        /// <summary>
        /// Returns the database name when there is one. Otherwise it builds "server.label (user)",
        /// e.g. Server "HOST1", Label "LIB1" and user "USER1" give "HOST1.LIB1 (USER1)". With no
        /// user name, or with another credential type, "credential type=" and the enum name take
        /// the user's place. With no server, it falls back to the base class text.
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(DatabaseName)) return DatabaseName;
            StringBuilder stb = new StringBuilder();
            if (!String.IsNullOrEmpty(Server))
            {
                stb.Append(Server);
                if (!String.IsNullOrEmpty(Label))
                {
                    stb.Append('.');
                    stb.Append(Label);
                }
                stb.Append(" (");
                if (Credential is UserPasswordCredential credential && !String.IsNullOrEmpty(credential.User))
                {
                    stb.Append(credential.User);
                }
                else
                {
                    stb.Append("credential type=");
                    stb.Append(Enum.GetName(typeof(CredentialType), Credential.CredentialType));
                }
                stb.Append(')');
            }
            else
            {
                stb.Append(base.ToString());
            }
            return stb.ToString();
        }
        /// <summary>
        /// Null is stored as empty, which keeps Equals, hashing and Serialize from ever seeing null
        /// here.
        /// </summary>
        public string Server
        {
            get { return m_server; }
            set
            {
                CheckReadOnly();
                m_server = value ?? String.Empty;
            }
        }
        [DefaultValue("")]
        public string Label
        {
            get
            {
                return m_label;
            }
            set
            {
                CheckReadOnly();
                m_label = value ?? String.Empty;
            }
        }
        /// <summary>
        /// The getter throws once the profile is disposed. In the setter, the using expression
        /// captures the old credential before the assignment, so the old credential is disposed
        /// after being replaced. Null installs a new empty UserPasswordCredential.
        /// </summary>
        public IDataGateCredential Credential
        {
            get
            {
                if (m_creds == null) throw new ObjectDisposedException("SourceProfile");
                return m_creds;
            }
            set
            {
                CheckReadOnly();

                // Dispose the previous credential
                using (m_creds as IDisposable) m_creds = value ?? new UserPasswordCredential();
            }
        }
        /// <summary>
        /// Accepts only the empty string or a known platform value, compared ignoring case, and
        /// stores it upper-cased with the invariant culture, e.g. "*sqlclient" becomes
        /// "*SQLCLIENT". Any other value throws ArgumentException listing the accepted values.
        /// </summary>
        [DefaultValue("")]
        public string PlatformAttribute
        {
            get { return m_platformAttribute; }
            set
            {
                CheckReadOnly();
                string val = value ?? String.Empty;
                if (val != String.Empty)
                {
                    if (!IsKnownPlatformAttribute(val))
                    {
                        throw new ArgumentException("Expected values: " + PathUtil.AsSeparatedValues(KnownPlatformAttrs, ", ", true) + " or \"\".", "value");
                    }
                    val = val.ToUpper(CultureInfo.InvariantCulture);
                }
                m_platformAttribute = val;
            }
        }

        /// <summary>
        /// True for either SQL platform value, ignoring case; IsSqlClientPlatform below matches
        /// only SQLCLIENTPLATFORM.
        /// </summary>
        public bool IsSqlPlatform => s_sqlPlatforms.Contains(PlatformAttribute, StringComparer.OrdinalIgnoreCase);

        public bool IsSqlClientPlatform => string.Equals(SQLCLIENTPLATFORM, PlatformAttribute, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Kept as a single ';'-separated string. Reading splits it and drops empty parts, so
        /// "LIBA;;LIBB;" yields LIBA and LIBB. Writing null throws before the read-only check.
        /// </summary>
        public IEnumerable<string> InitialLibraryList
        {
            get
            {
                var liblString = (m_initialLibl ?? string.Empty);
                return liblString.Split(';').Where(l => !string.IsNullOrEmpty(l));
            }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                CheckReadOnly();
                m_initialLibl = PathUtil.AsSeparatedValues(value, ';', true);
            }
        }
        [DefaultValue("")]
        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                CheckReadOnly();
                m_text = value ?? String.Empty;
            }
        }

        /// <summary>
        /// Both the constructor and Materialize default this to 5042; the setter stores any int.
        /// </summary>
        [DefaultValue(5042)]
        public int Port
        {
            get { return m_port; }
            set
            {
                CheckReadOnly();
                m_port = value;
            }
        }
        /// <summary>
        /// Example: with m_qualifier 0x1234, setting 30 clears the low byte to 0x1200 and adds
        /// 0x1E, giving 0x121E, and the getter returns 30. The upper bits are kept.
        /// </summary>
        [DefaultValue(0)]
        public byte PoolingTimeout
        {
            get
            {
                return (byte)(m_qualifier & 0xFF);  // drop some bits (independent from eDp)
            }
            set
            {
                CheckReadOnly();
                m_qualifier = (m_qualifier & ~(0xFF)) + value;  // clear registry lower byte, then or-in this new value.
            }
        }

        /// <summary>
        /// The decoder and encoder props are interpreted through the encoding this name selects, so
        /// change them together.
        /// </summary>
        [DefaultValue("")]
        public string AltEncodingName
        {
            get
            {
                return m_altEncoding;
            }
            set
            {
                CheckReadOnly();
                m_altEncoding = value;
            }
        }
        [DefaultValue(null)]
        public ITransformProperties AltDecoderProps
        {
            get
            {
                return m_altDecoderProps;
            }
            set
            {
                CheckReadOnly();
                m_altDecoderProps = value;
            }
        }
        [DefaultValue(null)]
        public ITransformProperties AltEncoderProps
        {
            get
            {
                return m_altEncoderProps;
            }
            set
            {
                CheckReadOnly();
                m_altEncoderProps = value;
            }
        }

        /// <summary>
        /// Assigning the current value returns early, after the lock check. Request can't be
        /// combined with Require or NoClearText. Any bit outside the listed flags makes the masked
        /// value differ from value, which throws ArgumentOutOfRangeException.
        /// </summary>
        [DefaultValue(SslOptions.None)]
        public SslOptions SslOptions
        {
            get { return m_sslOptions; }
            set
            {
                CheckReadOnly();
                if (value == m_sslOptions) return;
                if (value.HasFlag(SslOptions.Request))
                {
                    if (value.HasFlag(SslOptions.Require) || value.HasFlag(SslOptions.NoClearText))
                    {
                        throw new ArgumentException("Request option cannotbe combined with Require.", "value");
                    }
                }

                if (((SslOptions.Request | SslOptions.Require | SslOptions.AuthName | SslOptions.AuthDns | SslOptions.AuthLocal
                    | SslOptions.AuthPrompt | SslOptions.CASigned | SslOptions.NoClearText | SslOptions.AuthRevoked) & value) != value)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                m_sslOptions = value;
            }
        }

        [DefaultValue("")]
        public string SslCertificateName
        {
            get { return m_sslCertName; }
            set
            {
                CheckReadOnly();
                m_sslCertName = value;
            }
        }

        [DefaultValue("")]
        public string ServicePrincipalName
        {
            get { return m_krb5Spn; }
            set
            {
                CheckReadOnly();
                m_krb5Spn = value;
            }
        }

        /// <summary>
        /// The credential and both property sets are cloned, while strings are shared. The clone is
        /// writable even when this profile is locked, because Copy checks only the target's lock.
        /// </summary>
        public object Clone()
        {
            return Copy(new SourceProfile(), this);
        }

        /// <summary>
        /// Overwrites every field of target, including DatabaseName, and turns null certificate
        /// names and SPNs into empty strings. The source must not be disposed, because its
        /// credential is cloned.
        /// </summary>
        private static SourceProfile Copy(SourceProfile target, SourceProfile source)
        {
            target.CheckReadOnly();
            target.DatabaseName = source.DatabaseName;
            target.m_obsoleteForcedClientCodePage = source.m_obsoleteForcedClientCodePage;
            target.m_server = source.m_server;
            target.m_label = source.m_label;
            target.m_creds = source.m_creds.Clone() as IDataGateCredential;
            target.m_platformAttribute = source.m_platformAttribute;
            target.m_initialLibl = source.m_initialLibl;
            target.m_text = source.m_text;
            target.m_port = source.m_port;
            target.m_qualifier = source.m_qualifier;
            target.m_altEncoding = source.m_altEncoding;
            target.m_altDecoderProps = source.m_altDecoderProps == null ? null : source.m_altDecoderProps.Clone() as ITransformProperties;
            target.m_altEncoderProps = source.m_altEncoderProps == null ? null : source.m_altEncoderProps.Clone() as ITransformProperties;

            target.m_sslOptions = source.m_sslOptions;
            target.m_sslCertName = source.m_sslCertName ?? string.Empty;
            target.m_krb5Spn = source.m_krb5Spn ?? string.Empty;

            return target;
        }

        /// <summary>
        /// The two SQL values, DGPLATFORM and the empty string, so IsKnownPlatformAttribute("") is
        /// true.
        /// </summary>
        private static IEnumerable<string> KnownPlatformAttrs => s_sqlPlatforms.Concat(new[] { DGPLATFORM, string.Empty });

        public static bool IsKnownPlatformAttribute(string platformAttr)
        {
            return KnownPlatformAttrs.Contains(platformAttr, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two nulls count as equal and one null does not. Otherwise the database name is included
        /// in the comparison, which runs on y with x as the argument.
        /// </summary>
        private static bool Equals(SourceProfile x, SourceProfile y)
        {
            if (ReferenceEquals(x, null) && ReferenceEquals(y, null)) return true;
            return y?.Equals(x, false) ?? false;
        }

        public static bool operator ==(SourceProfile x, SourceProfile y)
        {
            return Equals(x, y);
        }

        public static bool operator !=(SourceProfile x, SourceProfile y)
        {
            return !(x == y);
        }

        public bool Equals(SourceProfile other) => Equals(this, other);

        /// <summary>
        /// Includes the database name; use the two-argument overload to ignore it.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj, false);
        }
        /// <summary>
        /// The database name and label are compared with current-culture case-insensitive rules,
        /// the other strings with ordinal case-insensitive rules. Port, qualifier and the
        /// credential (through DataGateCredentialEqualityComparer) must also match. The encoding
        /// props are compared only when this profile's encoding name resolves; lookup failures are
        /// swallowed and that check is skipped. SSL options, certificate name and SPN must match
        /// exactly, with null treated as empty. Text and the code page field are not compared.
        /// </summary>
        public bool Equals(object obj, bool bIgnoreDatabaseName)
        {
            string myDesc, otherDesc;

            var rhs = obj as SourceProfile;
            if (ReferenceEquals(rhs, null)) return false;
            if (ReferenceEquals(this, obj)) return true;

            if (!bIgnoreDatabaseName && ! string.Equals(this.DatabaseName, rhs.DatabaseName, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(m_server, rhs.m_server, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(m_label, rhs.m_label, StringComparison.CurrentCultureIgnoreCase)
                || !string.Equals(m_platformAttribute, rhs.m_platformAttribute, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(m_initialLibl, rhs.m_initialLibl, StringComparison.OrdinalIgnoreCase)
                || m_port != rhs.m_port
                || !string.Equals(m_altEncoding, rhs.m_altEncoding, StringComparison.OrdinalIgnoreCase)
                || m_qualifier != rhs.m_qualifier
                || !DataGateCredentialEqualityComparer.Default.Equals(m_creds, rhs.m_creds)
                )
            { 
                return false;
            }

            AltEncoding encoding = null;
            try
            {
                encoding = AltEncoding.GetAltEncoding(m_altEncoding);
            }
            catch (Exception e) when (e is ArgumentException || e is SystemException) { }
            if (encoding != null)
            {
                if (!encoding.Equal(AltDecoderProps, rhs.AltDecoderProps)
                    || !encoding.Equal(AltEncoderProps, rhs.AltEncoderProps)
                    )
                {
                    return false;
                }
            }

            if (m_sslOptions != rhs.m_sslOptions) return false;

            myDesc = m_sslCertName ?? string.Empty;
            otherDesc = rhs.m_sslCertName ?? string.Empty;
            if (!string.Equals(myDesc, otherDesc, StringComparison.Ordinal))
            {
                return false;
            }

            myDesc = m_krb5Spn ?? string.Empty;
            otherDesc = rhs.m_krb5Spn ?? string.Empty;
            if (!string.Equals(myDesc, otherDesc, StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns 0 for null or empty, otherwise the GetHashCodeCurrentCultureIgnoreCase hash, so
        /// strings that differ only in case give the same value.
        /// </summary>
        private int GetInvariantStringHashCode(string val)
        {
            int result = 0;
            if (!string.IsNullOrEmpty(val))
            {
                result = val.GetHashCodeCurrentCultureIgnoreCase();
            }
            return result;
        }
        private int GetOrdinalStringHashCode(string val)
        {
            int result = 0;
            if (!string.IsNullOrEmpty(val))
            {
                result = val.GetHashCodeOrdinal();
            }
            return result;
        }


        /// <summary>
        /// Combines the per-field hashes with XOR. Strings that Equals compares ignoring case go
        /// through the case-insensitive helper. Text and the qualifier are left out. Reading
        /// Credential makes this throw after Dispose. A field added to Equals must not be hashed in
        /// a way that lets equal profiles differ.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;

            hash ^= GetInvariantStringHashCode(DatabaseName);

            hash ^= GetInvariantStringHashCode(m_server);
            hash ^= GetInvariantStringHashCode(m_label);
            hash ^= GetInvariantStringHashCode(m_platformAttribute);
            hash ^= GetInvariantStringHashCode(m_initialLibl);
            hash ^= Credential.GetHashCode();
            hash ^= GetInvariantStringHashCode(m_altEncoding);
            if (m_altDecoderProps != null) hash ^= m_altDecoderProps.GetHashCode();
            if (m_altEncoderProps != null) hash ^= m_altEncoderProps.GetHashCode();

            hash ^= m_sslOptions.GetHashCode();
            hash ^= GetOrdinalStringHashCode(m_sslCertName);
            hash ^= GetOrdinalStringHashCode(m_sslCertName);
            hash ^= GetOrdinalStringHashCode(m_krb5Spn);

            hash ^= m_port;

            return hash;
        }

        #endregion


        #region Internals

        // --- private constants
        // For local dg machine its SPCn is "*ANONYMOUS" for backward compatibility with earlier
        // versions that hardcoded this value (the registry may not be accessible). In those versions
        // the anonymous source profile SPCn value was empty.
        private const string STARANONYMOUS = "*ANONYMOUS";

        // For use in sql platform variants
        public const string SQLOLEDBPLATFORM = "*SQLOLEDB";
        public const string SQLCLIENTPLATFORM = "*SQLCLIENT";

        // For use in DataGate platform
        public const string DGPLATFORM = "*DATALINK";

        // Backing store
        private string m_server;
        private string m_label;
        /// <summary>
        /// Null only after Dispose; all other paths install a credential.
        /// </summary>
        private IDataGateCredential m_creds;
        private string m_platformAttribute;
        private string m_text;
        private string m_initialLibl;
        private int m_port;
        /// <summary>
        /// The full stored int. PoolingTimeout reads and writes only its low byte, and the legacy
        /// Qualifier property exposes the whole value.
        /// </summary>
        private int m_qualifier;
        private string m_altEncoding;
        private ITransformProperties m_altDecoderProps;
        private ITransformProperties m_altEncoderProps;

        private SslOptions m_sslOptions;
        private string m_sslCertName;
        private string m_krb5Spn;

        /// <summary>
        /// Lets the ISerializable constructor and GetObjectData reuse Materialize and Externalize
        /// on a SerializationInfo. Names are found by scanning the entries, because
        /// SerializationInfo.GetValue throws for a missing name.
        /// </summary>
        private sealed class SISerializer : ISourceProfilePersister
        {
            private readonly SerializationInfo m_si;
            private readonly string m_dbName;

            public SISerializer(SerializationInfo si, string dbName)
            {
                m_si = si;
                m_dbName = dbName;
            }
            public object GetValue(string valName, object defaultVal)
            {
                // The default's runtime type decides the requested type, with SecureString
                // requested as byte[]. defaultVal must not be null.
                var t = defaultVal.GetType();
                if (t == typeof(SecureString)) t = typeof(byte[]);

                try
                {
                    var siEnum = m_si.GetEnumerator();
                    while (siEnum.MoveNext())
                    {
                        if (siEnum.Current.Name != valName) continue;

                        return m_si.GetValue(valName, t);
                    }
                }
                catch (SystemException) { }
                // A missing name and a failed conversion both return the default.
                return defaultVal;
            }
            public void SetValue(string valName, object valObj)
            {
                // SerializationInfo.AddValue rejects a duplicate name, so each key can be written
                // only once. valObj must not be null because its type is read.
                m_si.AddValue(valName, valObj, valObj.GetType());
            }
            public bool HasValue(string valName)
            {
                var siEnum = m_si.GetEnumerator();
                while (siEnum.MoveNext())
                {
                    if (siEnum.Current.Name != valName) continue;

                    return true;
                }
                return false;
            }
            public bool SupportsValue(string valName)
            {
                return true;
            }
            public string GetDbName()
            {
                return m_dbName;
            }
            public bool IsStarPubImplied => false;
            /// <summary>
            /// Externalize checks this; it is false only when the persister was built with null
            /// info.
            /// </summary>
            public bool IsValid => m_si != null;
        }
        #endregion
    }
}
