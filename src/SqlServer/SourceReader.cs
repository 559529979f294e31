/*
 * Source readers feed the bulk writers (SqlBulkWriteFileBase) one record at a time: from the
 * active row of a DataGate data set, or from the record element an XmlReader stands on. They
 * build the buffer table whose column types the destination takes, and turn date and time text
 * into values through the field's converter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.SqlServer
{
    internal abstract class SourceReader
    {
        private readonly Dictionary<int, TypeConverter> m_dateTimeConverters = new Dictionary<int, TypeConverter>();

        protected SourceReader(AdgDataSet ds)
        {
            DataSet = ds;
        }

        protected AdgDataSet DataSet { get; }

        /// <summary>
        /// The table of the record format being written: the active one, else the first.
        /// </summary>
        protected DataTable SourceTable
        {
            get { return DataSet.ActiveRow?.Table ?? DataSet.Tables[0]; }
        }

        /// <summary>
        /// The type the destination column takes for a source column.
        /// </summary>
        public virtual Type GetDestColumnType(DataColumn dc)
        {
            return dc.DataType;
        }

        protected abstract DataTypes GetFieldType(DataColumn dc, out DateTimeFormat dtFmt);

        protected virtual TypeConverter GetDateTimeConverter(DataColumn dc)
        {
            DateTimeFormat dtFmt;
            DataTypes fieldType = GetFieldType(dc, out dtFmt);
            return DgDateTimeConverter.Create(fieldType, dtFmt);
        }

        protected bool IsDateTimeField(DataColumn dc)
        {
            DateTimeFormat dtFmt;
            DataTypes fieldType = GetFieldType(dc, out dtFmt);
            return fieldType == DataTypes.Date || fieldType == DataTypes.Time || fieldType == DataTypes.Timestamp;
        }

        /// <summary>
        /// Date and time text goes through the field's converter, built once per column.
        /// </summary>
        protected object ConvertDateTimeText(DataColumn dc, string text)
        {
            TypeConverter converter;
            if (!m_dateTimeConverters.TryGetValue(dc.Ordinal, out converter))
                m_dateTimeConverters[dc.Ordinal] = converter = GetDateTimeConverter(dc);
            return converter.ConvertFrom(null, CultureInfo.InvariantCulture, text);
        }

        /// <summary>
        /// An empty buffer with one column per source column, in the same order.
        /// </summary>
        public DataTable CreateDestinationTable()
        {
            DataTable source = SourceTable;
            var table = new DataTable(source.TableName);
            foreach (DataColumn dc in source.Columns)
                table.Columns.Add(new DataColumn(dc.ColumnName, GetDestColumnType(dc)) { AllowDBNull = true });
            return table;
        }

        /// <summary>
        /// Fills the buffer row with the current record of the source.
        /// </summary>
        public abstract void ReadRecord(DataRow destRow);
    }

    internal abstract class DataSetSrcReader : SourceReader
    {
        protected DataSetSrcReader(AdgDataSet ds)
            : base(ds)
        {
        }

        protected virtual object ReadSourceRow(DataRow row, DataColumn dc)
        {
            object value = row[dc];
            if (value is string text && IsDateTimeField(dc))
                value = ConvertDateTimeText(dc, text);
            return value;
        }

        public override void ReadRecord(DataRow destRow)
        {
            DataRow row = DataSet.ActiveRow;
            if (row == null)
                throw new dgException(dgErrorNumber.dgEaNOCURR);

            foreach (DataColumn dc in row.Table.Columns)
            {
                object value = row.IsNull(dc) ? null : ReadSourceRow(row, dc);
                destRow[dc.Ordinal] = value ?? DBNull.Value;
            }
        }
    }

    internal abstract class XmlSrcReader : SourceReader
    {
        private readonly XmlReader m_reader;

        protected XmlSrcReader(XmlReader reader, AdgDataSet ds)
            : base(ds)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Reads the record element the reader stands on (fmt0 for format 0). Fields are its
        /// attributes f0, f1, ... by field position (or named as the column) or, when it has no
        /// attributes, its child elements; a field that is missing is null.
        /// </summary>
        public override void ReadRecord(DataRow destRow)
        {
            if (m_reader.NodeType != XmlNodeType.Element)
                m_reader.MoveToContent();

            DataTable source = SourceTable;
            var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (m_reader.HasAttributes)
            {
                foreach (DataColumn dc in source.Columns)
                {
                    string text = m_reader.GetAttribute("f" + dc.Ordinal.ToString(CultureInfo.InvariantCulture))
                                  ?? m_reader.GetAttribute(dc.ColumnName);
                    if (text != null)
                        texts[dc.ColumnName] = text;
                }
            }
            else if (!m_reader.IsEmptyElement)
            {
                // The caller moves past the record element itself, so only its subtree is read.
                using (XmlReader fields = m_reader.ReadSubtree())
                {
                    fields.Read();
                    while (fields.Read())
                        if (fields.NodeType == XmlNodeType.Element && fields.Depth == 1)
                            texts[fields.LocalName] = fields.ReadElementContentAsString();
                }
            }

            foreach (DataColumn dc in source.Columns)
            {
                string text;
                destRow[dc.Ordinal] = texts.TryGetValue(dc.ColumnName, out text)
                    ? FromXmlText(dc, text)
                    : DBNull.Value;
            }
        }

        private object FromXmlText(DataColumn dc, string text)
        {
            Type type = dc.DataType;
            if (IsDateTimeField(dc))
                return ConvertDateTimeText(dc, text);
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return XmlConvert.ToBoolean(text);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(text);
            if (type == typeof(short))
                return XmlConvert.ToInt16(text);
            if (type == typeof(int))
                return XmlConvert.ToInt32(text);
            if (type == typeof(long))
                return XmlConvert.ToInt64(text);
            if (type == typeof(float))
                return XmlConvert.ToSingle(text);
            if (type == typeof(double))
                return XmlConvert.ToDouble(text);
            if (type == typeof(decimal))
                return XmlConvert.ToDecimal(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
