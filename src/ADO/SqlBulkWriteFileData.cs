/*
 * Sets up a SQL Server member as the target of a bulk write. Open resolves the member from a
 * SqlFileObject and opens the base writer on the member's SQL name, after which the name
 * properties report DataGate-form names. Source rows come from a DataSet or an XML reader, through
 * reader classes made on request by the Ensure methods. Both reader kinds use SourceReaderHelper
 * to look up each column's SQL attributes, convert values and choose the date and time converter.
 * ColumnAttributes and the helpers read the member object, so they need a successful Open.
 */
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using CYRIVO.DataGate.SqlServer;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using Dss = CYRIVO.DataGate.Client.Properties.Dss;
using Loc = CYRIVO.DataGate.Client.Properties.MiscMessages;

namespace CYRIVO.DataGate.ADO
{
    class SqlBulkWriteFileData : SqlBulkWriteFileBase, ISqlFileData
    {
        private SqlFileObject m_fileObject;
        private SqlMember m_memberObject;
        private SqlColFile m_colAttr;
        private SourceReader m_srcReader;

        public SqlBulkWriteFileData(FileAttr fileAttr)
            : base(fileAttr)
        { }

        /// <summary>
        /// Only the member object is disposed; the file object reference is simply dropped.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (m_memberObject != null)
                m_memberObject.Dispose();
            m_fileObject =  null;
            m_memberObject = null;
            base.Dispose(isDisposing);
        }

        public override void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileObj)
        {
            if (filePath == null)
                filePath = Path.GetFileName(fileObj.ToString());    // source will be DMI or XML, which have a DataSetName

            var sqlFileObj = fileObj as SqlFileObject;
            // When format IDs are requested, exactly one must be given, and it must equal the
            // target's first format ID.
            if (openAttr.FormatIDs != null && openAttr.FormatIDs.Any())
            {
                var targetFileID = sqlFileObj.FileAttr.FormatAttrs[0].FormatID;
                if (!openAttr.FormatIDs[0].SequenceEqual(targetFileID) || openAttr.FormatIDs.Length > 1)
                    throw new dgException(dgErrorNumber.dgEaBADFRMTID);
            }

            // The member path joins file and member with '/', so file ORDERS and member M1 give
            // ORDERS/M1.
            string adgMemberName = filePath + "/" + memberName;

            var memberObj = new SqlMember(sqlFileObj.Connection, adgMemberName, sqlFileObj.MemberMode);
            var sqlSession = sqlFileObj.Source.SqlConnection;
            // If the base open fails, the new member is disposed and the fields keep their earlier
            // values, so no half-opened member is kept.
            try
            {
                this.Open(openAttr, sqlSession, memberObj.SqlName);
            }
            catch
            {
                memberObj.Dispose();
                throw;
            }

            m_fileObject = sqlFileObj;
            m_memberObject = memberObj;
        }

        /// <summary>
        /// These names are mapped back to DataGate form and are null before Open.
        /// </summary>
        public override string LibraryName { get { return m_fileObject?.DatabaseName.SsToDgName(); } }
        public override string FileName { get { return m_fileObject?.ObjectName.SsToDgFileName(m_fileObject.Source); } }
        public override string MemberName { get { return m_memberObject?.MemberName.SsToDgFileName(m_memberObject.Source); } }
        /// <summary>
        /// These read the member without a null check, so they need a successful Open first.
        /// </summary>
        public string DatabaseName { get { return m_memberObject.DatabaseName; } }
        public string OwnerName { get { return m_memberObject.OwnerName; } }
        public string ObjectName { get { return m_memberObject.ObjectName; } }
        public AdgConnection Connection { get { return m_memberObject.Connection; } }
        public SqlConnection SqlSession { get { return m_memberObject.SqlSession; } }

        internal SqlColFile ColumnAttributes
        {
            get
            {
                // Built on first use and then cached; it needs the member object set by Open.
                if (m_colAttr == null)
                    m_colAttr = new SqlColFile(this, m_memberObject);
                return m_colAttr;
            }
        }
        protected override SourceReader DataProvider { get { return m_srcReader; } }

        protected override void EnsureDataSetSourceReader(AdgDataSet ds)
        {
            // A new reader is made only when the current one is of another kind, so switching
            // between DataSet and XML sources replaces it.
            if (!(m_srcReader is AdoDataSetSrcReader))
                m_srcReader = new AdoDataSetSrcReader(this, ds);
        }
        protected override void EnsureXmlSourceReader(XmlReader rdr, AdgDataSet ds)
        {
            if (!(m_srcReader is AdoXmlSrcReader))
                m_srcReader = new AdoXmlSrcReader(this, rdr, ds);
        }

        /// <summary>
        /// Columns are matched to the target format by ordinal, so the source column order must
        /// follow the target format's column order.
        /// </summary>
        class SourceReaderHelper
        {
            private readonly SqlBulkWriteFileData m_fileData;
            public SourceReaderHelper(SqlBulkWriteFileData fileData)
            {
                m_fileData = fileData;
            }

            public SqlColAttr this[DataColumn dc] { get { return this[dc.Ordinal]; } }
            public SqlColAttr this[int i] { get { return m_fileData.ColumnAttributes.Format.Columns[i]; } }

            public Type GetDestColumnType(DataColumn dc)
            {
                // SQL time columns take TimeSpan values, and all other columns keep the source
                // column's type.
                return this[dc].SqlType == SqlDbType.Time ? typeof(TimeSpan) : dc.DataType;
            }
            public object TranslateColumn(object value, DataColumn dc) { return this[dc.Ordinal].CoerceValue(value); }

           public DataTypes GetFieldType(DataColumn col, out DateTimeFormat dtFmt)
            {
                // Field attributes are looked up by column name in the first format, unlike the
                // ordinal lookups above.
                var fieldType = m_fileData.CurrentFileAttr.FormatAttrs[0].GetFieldAttr(col.ColumnName, false).fieldType;
                dtFmt = fieldType.DateTime;
                return fieldType.DataType; 
            }
        }

        class AdoDataSetSrcReader : DataSetSrcReader
        {
            private readonly SourceReaderHelper m_helper;
            public AdoDataSetSrcReader(SqlBulkWriteFileData fileData, AdgDataSet ds) : base(ds) { m_helper = new SourceReaderHelper(fileData); }

            protected override DataTypes GetFieldType(DataColumn dc, out DateTimeFormat dtFmt) { return m_helper.GetFieldType(dc, out dtFmt); }
            /// <summary>
            /// The value read by the base reader is coerced using the target column's attributes
            /// before it is written.
            /// </summary>
            protected override object ReadSourceRow(DataRow row, DataColumn dc) { return m_helper.TranslateColumn(base.ReadSourceRow(row, dc), dc); }
            public override Type GetDestColumnType(DataColumn dc) { return m_helper.GetDestColumnType(dc); }

            protected override TypeConverter GetDateTimeConverter(DataColumn dc)
            {
                // Only date and time SQL types are accepted. DateTime keeps the base converter,
                // Date, DateTime2 and Time get a NullTypeConverter for DateTime or TimeSpan, and
                // any other type throws.
                switch (m_helper[dc].SqlType)
                {
                    case SqlDbType.DateTime:
                        return base.GetDateTimeConverter(dc);
                    case SqlDbType.Date:
                    case SqlDbType.DateTime2:
                        return new NullTypeConverter(typeof(DateTime));
                    case SqlDbType.Time:
                        return new NullTypeConverter(typeof(TimeSpan));
                    default:
                        throw new ArgumentException(Loc.SqlBulkWriteFileBase_DateTimeMismatch, "dc");
                }
            }
        }

        class AdoXmlSrcReader : XmlSrcReader
        {
            private readonly SourceReaderHelper m_helper;

            public AdoXmlSrcReader(SqlBulkWriteFileData fileData, XmlReader rdr, AdgDataSet ds) : base(rdr, ds) { m_helper = new SourceReaderHelper(fileData); }
            public override Type GetDestColumnType(DataColumn dc) { return m_helper.GetDestColumnType(dc); }
            protected override DataTypes GetFieldType(DataColumn dc, out DateTimeFormat dtFmt) { return m_helper.GetFieldType(dc, out dtFmt); }
            protected override TypeConverter GetDateTimeConverter(DataColumn dc)
            {
                // Unlike the DataSet reader, this one parses Time values with the field's
                // date-time format, and builds the Date and DateTime2 converter from the field's
                // data type and format.
                switch (m_helper[dc].SqlType)
                {
                    case SqlDbType.DateTime:
                        return base.GetDateTimeConverter(dc);
                    case SqlDbType.Time:
                        DateTimeFormat dtFmt;
                        GetFieldType(dc, out dtFmt);
                        return new SqlTimeConverter(dtFmt);
                    case SqlDbType.Date:
                    case SqlDbType.DateTime2:
                        DateTimeFormat dtFmtDfl;
                        return DgDateTimeConverter.Create(GetFieldType(dc, out dtFmtDfl), dtFmtDfl);
                    default:
                        throw new ArgumentException(Loc.SqlBulkWriteFileBase_DateTimeMismatch, "dc");
                }
            }
        }
    }
}
