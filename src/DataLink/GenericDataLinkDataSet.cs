/*
 * Builds a data set whose tables follow a file's record formats, and a nested marshaller that
 * converts between DataRows or XML and the raw byte buffers carried over a data link. Each Get
 * method reads one buffer of the format's full length from the provider's link, then decodes
 * fields with converters built per format index. Each Put method fills a new zeroed buffer and
 * writes it to the link with one PutBytes call. Record and key converters are built on first use
 * and cached by format index. SetNewKeys replaces the file attributes and clears only the key
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Data set built from a DataLink file's attributes, with one table per record format.
    /// </summary>
    internal class GenericDataLinkDataSet : GenericAdgDataSet
    {
        /// <summary>
        /// Copy constructor used by Clone; the base class decides what is taken from the other
        /// instance.
        /// </summary>
        protected GenericDataLinkDataSet(GenericDataLinkDataSet gdlds) : base(gdlds) { }
        /// <summary>
        /// The first base argument is the full name of GenericAdgDataSet, not of this derived
        /// class.
        /// </summary>
        public GenericDataLinkDataSet(FileAttr fa, DataSetOptions opts) : base(typeof(GenericAdgDataSet).ToString(), fa, opts) { }

        /// <summary>
        /// Clone rebuilds the schema from the FileAttr, so it carries no rows.
        /// </summary>
        public override DataSet Clone()
        {
            return new GenericDataLinkDataSet(this);
        }

        /// <summary>
        /// Moves records and keys between DataRows (or XML) and the link. On the link a record is
        /// the raw buffer of FullRecordLength bytes that the format's attributes describe (field
        /// data, then the status and varlen longs), and a key the buffer of FullKeyLength bytes;
        /// key parts after the ones given stay zero.
        /// </summary>
        internal class GenericMarshaller : IMarshaller
        {
            private readonly AdgDataSet m_ds;
            private readonly IDataLinkPropsProvider m_provider;
            /// <summary>
            /// Not readonly because SetNewKeys replaces it with the query file's attributes.
            /// </summary>
            private FileAttr m_fa;
            /// <summary>
            /// Converter arrays keyed by format index, one converter per record field, built by
            /// RecordFields.
            /// </summary>
            private readonly Dictionary<int, AdgField[]> m_recordFields = new Dictionary<int, AdgField[]>();
            /// <summary>
            /// Key converters keyed by format index; SetNewKeys clears this map so keys are rebuilt
            /// from the new layout.
            /// </summary>
            private readonly Dictionary<int, AdgField[]> m_keyFields = new Dictionary<int, AdgField[]>();

            public GenericMarshaller(AdgDataSet ds, FileAttr fa, IDataLinkPropsProvider provider)
            {
                m_ds = ds;
                m_fa = fa;
                m_provider = provider;
            }

            /// <summary>
            /// True for the data set the marshaller was made for, or one whose tables hold the same
            /// formats with the same number of fields.
            /// </summary>
            public bool DataSetIsValid(DataSet ds)
            {
                if (ReferenceEquals(ds, m_ds)) return true;
                // A null set, or one with a different table count than the number of formats,
                // cannot match.
                if (ds == null || ds.Tables.Count != m_fa.FormatAttrs.Length) return false;
                for (int i = 0; i < m_fa.FormatAttrs.Length; ++i)
                {
                    var fmt = m_fa.FormatAttrs[i];
                    // Tables are found by format name, so their order is not checked; a missing
                    // name yields null and fails.
                    var dt = ds.Tables[fmt.Name];
                    if (dt == null || dt.Columns.Count != fmt.Record.Fields.Length) return false;
                }
                return true;
            }

            public void GetRecord(int iFormat, DataRow dr)
            {
                var fmt = m_fa.FormatAttrs[iFormat];
                // All FullRecordLength bytes are read, even when the row's table has fewer columns
                // than the format has fields.
                var buf = Receive(fmt.FullRecordLength);
                ToRow(fmt.Record.Fields, RecordFields(iFormat), buf, dr, fmt.Record.Fields.Length);
            }

            public void GetRecord(int iFormat, XmlWriter xw)
            {
                var fmt = m_fa.FormatAttrs[iFormat];
                var buf = Receive(fmt.FullRecordLength);
                // The third argument is "fmt" plus the index in invariant digits, for example
                // "fmt2" for format 2.
                XmlDataMarshaller.ToXml(Columns(fmt.Record.Fields, RecordFields(iFormat), buf), xw, "fmt" + iFormat.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            public void GetKey(int iFormat, DataRow dr, int cKeyParts)
            {
                var fmt = m_fa.FormatAttrs[iFormat];
                // The whole key buffer is read, but only the first cKeyParts fields are decoded
                // into the row.
                var buf = Receive(fmt.FullKeyLength);
                ToRow(fmt.Key.Fields, KeyFields(iFormat), buf, dr, cKeyParts);
            }

            public void PutRecord(int iFormat, DataRow dr)
            {
                var fmt = m_fa.FormatAttrs[iFormat];
                // A new array is all zeros, so any field whose converter is null is sent as zero
                // bytes.
                var buf = new byte[fmt.FullRecordLength];
                FromRow(fmt.Record.Fields, RecordFields(iFormat), buf, dr, fmt.Record.Fields.Length);
                m_provider.DataLink.PutBytes(buf, 0, buf.Length);
            }

            public void PutRecord(int iFormat, XmlReader xr)
            {
                var fmt = m_fa.FormatAttrs[iFormat];
                var buf = new byte[fmt.FullRecordLength];
                // The Columns entries write straight into buf, so the buffer is complete once
                // FromXml returns and before it is sent.
                XmlDataMarshaller.FromXml(Columns(fmt.Record.Fields, RecordFields(iFormat), buf), xr);
                m_provider.DataLink.PutBytes(buf, 0, buf.Length);
            }

            public void PutKey(int iFormat, DataRow dr, int cKeyParts)
            {
                var fmt = m_fa.FormatAttrs[iFormat];
                var buf = new byte[fmt.FullKeyLength];
                FromRow(fmt.Key.Fields, KeyFields(iFormat), buf, dr, cKeyParts);
                m_provider.DataLink.PutBytes(buf, 0, buf.Length);
            }

            public int PartialKeyLength(int iFormat, int cKeyParts)
            {
                // Uses the current m_fa, which may be the query file's attributes after
                // SetNewKeys.
                return m_fa.GetPartialKeyLength(iFormat, cKeyParts);
            }

            /// <summary>
            /// Takes the query file's key layout, for the keys sent from now on and for the key
            /// tables the data set makes.
            /// </summary>
            public void SetNewKeys(FileAttr queryFileAttr, DataSet ds)
            {
                m_fa = queryFileAttr;
                m_keyFields.Clear();
                // With a null data set the loop does nothing, but m_fa and the key cache have
                // already been replaced. Tables are matched to formats by index here, unlike
                // DataSetIsValid.
                for (int i = 0; i < m_fa.FormatAttrs.Length && ds != null && i < ds.Tables.Count; ++i)
                {
                    var fmt = m_fa.FormatAttrs[i];
                    var dt = ds.Tables[i];
                    // Removed first so that a format with no key leaves its table without a stale
                    // "key" schema.
                    dt.ExtendedProperties.Remove("key");
                    if (fmt.KeyLength <= 0) continue;
                    // The key table copies the data table's style: if its first column maps as an
                    // attribute, key fields are built as attributes too.
                    var opts = dt.Columns.Count > 0 && dt.Columns[0].ColumnMapping == MappingType.Attribute
                             ? DataSetOptions.FieldsAsAttributes : (DataSetOptions)0;
                    // The key table lives in a temporary set named after the table, for example
                    // "Orders_key". Only its XML schema string is kept after disposal.
                    using (var ks = new DataSet(dt.TableName + "_key"))
                    {
                        fmt.KeyToDataTable(ks.Tables.Add(), opts, i);
                        dt.ExtendedProperties.Add("key", ks.GetXmlSchema());
                    }
                }
            }

            #region helpers

            private byte[] Receive(int length)
            {
                var buf = new byte[length];
                m_provider.DataLink.GetBytes(buf, 0, length);
                return buf;
            }

            private AdgField[] RecordFields(int iFormat)
            {
                AdgField[] convs;
                if (!m_recordFields.TryGetValue(iFormat, out convs))
                {
                    var fmt = m_fa.FormatAttrs[iFormat];
                    // An empty PrintFields array is treated like null, so every converter then
                    // gets null print info.
                    var printFields = fmt.PrintFields != null && fmt.PrintFields.Length > 0 ? fmt.PrintFields : null;
                    convs = new AdgField[fmt.Record.Fields.Length];
                    for (int i = 0; i < convs.Length; ++i)
                        convs[i] = AdgField.NewDataLinkFieldConverter(fmt.Record.Fields[i], printFields?[i]);
                    m_recordFields[iFormat] = convs;
                }
                return convs;
            }

            private AdgField[] KeyFields(int iFormat)
            {
                AdgField[] convs;
                if (!m_keyFields.TryGetValue(iFormat, out convs))
                {
                    var fmt = m_fa.FormatAttrs[iFormat];
                    convs = new AdgField[fmt.Key.Fields.Length];
                    for (int i = 0; i < convs.Length; ++i)
                        convs[i] = AdgField.NewDataLinkFieldConverter(fmt.Key.Fields[i], null);
                    m_keyFields[iFormat] = convs;
                }
                return convs;
            }

            /// <summary>
            /// The column of a field is found by its name, else at the field's position.
            /// </summary>
            private static DataColumn ColumnOf(DataTable dt, FieldAttr field, int i)
            {
                // The name lookup returns null when no column has that name. Example: field "qty"
                // at position 3 maps to column 3 of a five-column table, but to null in a
                // three-column table.
                return dt.Columns[field.name] ?? (i < dt.Columns.Count ? dt.Columns[i] : null);
            }

            private void ToRow(FieldAttr[] fields, AdgField[] convs, byte[] buf, DataRow dr, int cFields)
            {
                var dl = m_provider.DataLink;
                // Caps the count at the number of fields; for example, cKeyParts 5 with 3 key
                // fields decodes 3.
                cFields = Math.Min(cFields, fields.Length);
                for (int i = 0; i < cFields; ++i)
                {
                    var col = ColumnOf(dr.Table, fields[i], i);
                    // A field with no column or no converter is skipped and leaves the row's
                    // existing value in place.
                    if (col == null || convs[i] == null) continue;
                    try
                    {
                        // The null status is checked before conversion, so a null field becomes
                        // DBNull whatever its data bytes hold. Otherwise the value is converted to
                        // the column's own data type.
                        dr[col] = convs[i].IsNull(buf, dl) ? DBNull.Value : convs[i].ToObject(buf, dl, col.DataType);
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
                    {
                        // Conversion failures are rethrown as FormatException naming the field.
                        // Other exception types pass through unchanged.
                        throw new FormatException(String.Format(MiscMessages.Culture, MiscMessages.GenericMarshaller_FldFormatExcFmt, fields[i].name), e);
                    }
                }
            }

            /// <summary>
            /// A null, or a field without a column, sends the field's zero value; the null status
            /// is set where the field allows it.
            /// </summary>
            private void FromRow(FieldAttr[] fields, AdgField[] convs, byte[] buf, DataRow dr, int cFields)
            {
                var dl = m_provider.DataLink;
                cFields = Math.Min(cFields, fields.Length);
                for (int i = 0; i < cFields; ++i)
                {
                    var conv = convs[i];
                    if (conv == null) continue;
                    var col = ColumnOf(dr.Table, fields[i], i);
                    // A field with no matching column is treated as DBNull.
                    var value = col == null ? DBNull.Value : dr[col];
                    try
                    {
                        bool isNull = value == null || value == DBNull.Value;
                        // A null is written as the zero value of the converter's natural CLR type,
                        // so the data bytes are still defined.
                        conv.FromObject(buf, isNull ? conv.GetZeroValue(conv.NaturalCLRType) : value, dl);
                        // The null flag is set only for a null value from a real column. A field
                        // with no column gets zero data and the flag cleared.
                        conv.SetNull(isNull && col != null, buf, dl);
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
                    {
                        // Unlike ToRow, this message names the column rather than the field.
                        throw new FormatException(String.Format(MiscMessages.Culture, MiscMessages.GenericMarshaller_ColFormatExcFmt, col.ColumnName), e);
                    }
                }
            }

            /// <summary>
            /// A lazy iterator over every field with a converter. Each FieldData shares the same
            /// buffer and data link.
            /// </summary>
            private IEnumerable<IColumnData> Columns(FieldAttr[] fields, AdgField[] convs, byte[] buf)
            {
                var dl = m_provider.DataLink;
                for (int i = 0; i < fields.Length; ++i)
                {
                    if (convs[i] != null)
                        yield return new FieldData(fields[i].name, convs[i], buf, dl);
                }
            }

            /// <summary>
            /// One field of a record buffer as XML text; null text is a null field.
            /// </summary>
            private sealed class FieldData : IColumnData
            {
                private readonly AdgField m_conv;
                private readonly byte[] m_buf;
                private readonly IDataLinkProps m_dl;

                public FieldData(string name, AdgField conv, byte[] buf, IDataLinkProps dl)
                {
                    ColumnName = name;
                    m_conv = conv;
                    m_buf = buf;
                    m_dl = dl;
                }

                public string ColumnName { get; }

                public string ToXmlString()
                {
                    // A set null status gives null text, and the data bytes are then not read.
                    return m_conv.IsNull(m_buf, m_dl) ? null : m_conv.ToXmlString(m_buf, m_dl);
                }

                public void FromXmlString(string value)
                {
                    // Null text stores the zero value, mirroring FromRow, before the null flag is
                    // set below.
                    if (value == null)
                        m_conv.FromObject(m_buf, m_conv.GetZeroValue(m_conv.NaturalCLRType), m_dl);
                    else
                        m_conv.FromXmlString(value, m_buf, m_dl);
                    // The null flag is always written, so a non-null string also clears any
                    // earlier null status.
                    m_conv.SetNull(value == null, m_buf, m_dl);
                }
            }

            #endregion
        }
    }
}
