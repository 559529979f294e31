/*
 * Bulk-writes rows into a SQL Server table, reading them from either a data set or XML through a
 * source reader that the Ensure methods choose. GetConnection builds and opens a SqlConnection
 * from the data link's profile and caches it on the DataLinkSource, so later writes through the
 * same source reuse it. Open switches that connection to the target database when needed and hands
 * it to the base class together with the bracket-quoted table name. Column types and date formats
 * come from each DataColumn's extended properties, through the two static helpers that both nested
 * readers use.
 */
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;
using MiscMessages = CYRIVO.DataGate.Client.Properties.MiscMessages;

namespace CYRIVO.DataGate.SqlServer
{
    using CYRIVO.DataGate.Providers;

    ///-----------------------------------------------------------------------
    /// <summary>
    /// Support for WriteFile to a SQL Server table
    /// </summary>
    /// <remarks>
    /// MSDN SqlBulk copy:
    /// https://msdn.microsoft.com/en-us/library/7ek5da1a.aspx
    /// Data type mappings between SQL Server and ADO.NET managed providers:
    /// https://msdn.microsoft.com/en-us/library/ms131092.aspx
    /// </remarks>
    ///-----------------------------------------------------------------------
    internal class SqlBulkWriteFile : SqlBulkWriteFileBase, IDataLinkFileData
    {
        #region Fields
        private readonly DataLinkSource m_dlSource;
        private readonly SqlObjectName m_sqlName;
        /// <summary>
        /// Stays null until an Ensure method runs, and is replaced only when a different kind of
        /// reader is requested.
        /// </summary>
        private SourceReader m_rowReader;
        #endregion Fields

        #region Constructor
        public SqlBulkWriteFile(DataLinkSource dls, SqlObjectName name, FileAttr fileAttr) : base(fileAttr)
        {
            m_dlSource = dls;
            m_sqlName = name;
            m_rowReader = null;
        }
        #endregion Constructor

        #region private
        private SqlConnection GetConnection()
        {
            var connection = m_dlSource.SqlBulkWriteFileConnection;
            // A connection cached by an earlier call is returned as is, so all settings below
            // apply only to the first connection.
            if (connection != null) { return connection; }

            var scsb = new SqlConnectionStringBuilder();
            var profile = m_dlSource.SourceProfile;
            string dataSource = profile.Server;
            string instanceName = null;
            // Splits at most once: server *LOCAL with instance SQLEXPRESS becomes
            // (local)\SQLEXPRESS, and a value without a separator is used unchanged.
            string[] servinst = profile.Server.Split(PathUtil.FileSeparators, 2, StringSplitOptions.RemoveEmptyEntries);
            if (servinst.Length > 1)
            {
                dataSource = servinst[0];
                instanceName = servinst[1];
            }
            if ("*LOCAL".Equals(dataSource, StringComparison.OrdinalIgnoreCase)) { dataSource = "(local)"; }
            if (!string.IsNullOrEmpty(instanceName)) { dataSource = dataSource + @"\" + instanceName; }
            scsb.DataSource = dataSource;

            var setDb = m_sqlName.Database;
            scsb.InitialCatalog = PathUtil.TrimSeparators(setDb);

            UserPasswordCredential cred;
            profile.Credential.ThrowIfNotUserPassword(out cred);
            var starDomain = cred.IsStarDomainCredential();
            // A star-domain credential switches to integrated Windows authentication, and then no
            // user or password is sent.
            if (starDomain)
            {
                scsb.IntegratedSecurity = true;
            }

            scsb.ApplicationName = "DG:SqlBulkWriteFile";

            var ssl = profile.SslOptions;
            // Request or Require turns on encryption; the server certificate is trusted without
            // validation unless CASigned or AuthDns is also set.
            if ((ssl & (SslOptions.Request | SslOptions.Require)) != 0)
            {
                scsb.Encrypt = true;
                if ((profile.SslOptions & SslOptions.CASigned) == 0 &&
                    (profile.SslOptions & SslOptions.AuthDns) == 0)
                {
                    scsb.TrustServerCertificate = true;
                }
            }

            // Keeps security details out of ConnectionString once the connection is open.
            scsb.PersistSecurityInfo = false;

            connection = new SqlConnection(scsb.ToString());

            // The password is copied because SqlCredential needs a read-only SecureString, and
            // making the profile's own instance read-only would change it.
            var secureString = starDomain ? null : cred.Password.Copy();
            try
            {
                if (secureString != null)
                {
                    secureString.MakeReadOnly();
                    connection.Credential = new SqlCredential(cred.User, secureString);
                }
                connection.Open();
            }
            finally
            {
                // The copy is disposed whether or not Open succeeds.
                if (secureString != null) { secureString.Dispose(); }
            }

            m_dlSource.SqlBulkWriteFileConnection = connection;

            return connection;
        }
        #endregion private

        #region implements SqlBulkWriteFileBase
        public override void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr)
        {
            var connection = GetConnection();
            var database = PathUtil.TrimSeparators(m_sqlName.Database);
            // The cached connection may still point to the database of an earlier write.
            if (!string.Equals(connection.Database, database, StringComparison.OrdinalIgnoreCase))
            {
                connection.ChangeDatabase(database);
            }
            // The second GetConnection returns the cached connection. The table name is
            // bracket-quoted with ] doubled, so a]b becomes [a]]b], and a null name gives [].
            Open(openAttr, GetConnection(), "[" + (m_sqlName.Object ?? string.Empty).Replace("]", "]]") + "]");
        }
        #endregion implements SqlBulkWriteFileBase

        #region implements IFileData
        /// <summary>
        /// Always reports no marshaller and ignores any assignment.
        /// </summary>
        public IMarshaller CurrentMarshaller { get { return null; } set { } }
        #endregion implements IFileData

        #region implements IDataLinkFileData
        protected override void EnsureDataSetSourceReader(AdgDataSet ds)
        {
            // An existing reader of the same kind is kept, so a later data set argument goes
            // unused; switching between XML and data set input creates a new reader.
            if (!(m_rowReader is DataLinkDataSetSrcReader)) { m_rowReader = new DataLinkDataSetSrcReader(ds); }
        }
        protected override void EnsureXmlSourceReader(XmlReader rdr, AdgDataSet ds)
        {
            if (!(m_rowReader is DataLinkXmlSrcReader)) { m_rowReader = new DataLinkXmlSrcReader(rdr, ds); }
        }
        protected override SourceReader DataProvider { get { return m_rowReader; } }

        /// <summary>
        /// Both nested readers differ from their bases only in taking the field type and date
        /// format from column extended properties.
        /// </summary>
        protected class DataLinkXmlSrcReader : XmlSrcReader
        {
            public DataLinkXmlSrcReader(XmlReader reader, AdgDataSet ds) : base(reader, ds) { }

            protected override DataTypes GetFieldType(DataColumn dc, out DateTimeFormat dtFmt)
            {
                dtFmt = GetDateTimeFormat(dc);
                return SqlBulkWriteFile.GetFieldType(dc);
            }
        }

        protected class DataLinkDataSetSrcReader : DataSetSrcReader
        {
            public DataLinkDataSetSrcReader(AdgDataSet ds) : base(ds) { }

            protected override DataTypes GetFieldType(DataColumn dc, out DateTimeFormat dtFmt)
            {
                dtFmt = GetDateTimeFormat(dc);
                return SqlBulkWriteFile.GetFieldType(dc);
            }
        }
        #endregion implements IDataLinkFileData

        private static DateTimeFormat GetDateTimeFormat(DataColumn dc)
        {
            DateTimeFormat dtFmt = DateTimeFormat.ISO;
            if (dc.ExtendedProperties.ContainsKey("subType"))
            {
                // subType holds the enum's integer value as invariant text; a missing key gives
                // ISO, and a non-numeric value makes int.Parse throw.
                dtFmt = (DateTimeFormat)int.Parse(dc.ExtendedProperties["subType"] as string, NumberFormatInfo.InvariantInfo);
            }
            return dtFmt;
        }

        private static DataTypes GetFieldType(DataColumn dc)
        {
            DataTypes fieldType = DataTypes.NoType;
            if (dc.ExtendedProperties.ContainsKey("fieldType"))
            {
                string fldTypeName = dc.ExtendedProperties["fieldType"] as string;
                // fieldType holds an enum member name matched case-sensitively; an unknown name
                // makes Enum.Parse throw, and a missing key gives NoType.
                fieldType = (DataTypes)Enum.Parse(typeof(DataTypes), fldTypeName);
            }
            return fieldType;
        }
    }
}
