/*
 * Builds and caches per-column value converters for a DataTable. These convert between row values
 * and XML strings, read typed values from a SqlDataReader, and map .NET DateTime values to and
 * from the SQL date/time types. FromTable stores one ColumnConverters in the table's
 * ExtendedProperties, and each ColumnData stores its converter delegates in its column's
 * ExtendedProperties. As a result, each delegate is built on first use and then reused by later
 * calls for the same table. The DateTime mappings turn DateTime.MinValue and DateTime.MaxValue
 * into the bounds of the column's SQL type and turn those bounds back into the sentinels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using SqlDBNull = System.DBNull;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// Holds one ColumnData per table column, in column ordinal order, and hands them out by name,
    /// by ordinal or by enumeration.
    /// </summary>
    internal class ColumnConverters : IEnumerable<ISqlColumnData>
    {
        /// <summary>
        /// Pairs a DataColumn with the SqlColAttr that sits at the same ordinal, and builds that
        /// column's converters from its DataType and SqlType.
        /// </summary>
        private class ColumnData : ISqlColumnData
        {
            public ColumnData(SqlColAttr colAttr, DataColumn col)
            {
                ColumnAttributes = colAttr;
                Column = col;
            }

            private DataColumn Column { get; }

            public SqlColAttr ColumnAttributes { get; }
            /// <summary>
            /// The row array that FromXmlString and ToXmlString index by Column.Ordinal. It must be
            /// set before either is called, because both dereference it.
            /// </summary>
            public object[] Row { get; set; }
            public string ColumnName => Column.ColumnName;

            /// <summary>
            /// Reads the "fieldType" and "dateTimeSubType" extended properties. A missing or empty
            /// fieldType gives NoType. A missing subtype leaves dtf at None. A fieldType name that
            /// is not a DataTypes member makes Enum.Parse throw.
            /// </summary>
            private DataTypes GetFieldType(out DateTimeFormat dtf)
            {
                dtf = DateTimeFormat.None;
                PropertyCollection properties = Column.ExtendedProperties;
                string fieldTypeName = properties["fieldType"] as string;
                if (string.IsNullOrEmpty(fieldTypeName))
                    return DataTypes.NoType;

                string subType = properties["dateTimeSubType"] as string;
                if (!string.IsNullOrEmpty(subType))
                    Enum.TryParse(subType, out dtf);
                return (DataTypes) Enum.Parse(typeof (DataTypes), fieldTypeName);
            }

            /// <summary>
            /// For nullable columns, DBNull becomes a null string before the typed converter runs.
            /// Non-nullable columns pass every value straight to the converter's cast.
            /// </summary>
            private Func<object, string> GetXmlStringCvtr(Func<object, string> converter)
            {
                if (ColumnAttributes.IsNullable)
                    return v => v == SqlDBNull.Value ? null : converter(v);

                return v => converter(v);
            }

            /// <summary>
            /// On first access, picks a converter by Column.DataType, wraps it for null handling
            /// and caches it on the column, so later reads skip the type checks. Strings go through
            /// VerifyXmlChars, which throws on characters that are not legal in XML. byte[] is
            /// written as Base64.
            /// </summary>
            private Func<object, string> ToXmlConverter
            {
                get
                {
                    Func<object, string> conv;
                    // TryGetProp reports a hit whenever the key exists, so a cached delegate is
                    // returned as is.
                    if (!TryGetProp(ColumnDataToXmlKey, Column.ExtendedProperties, out conv))
                    {
                        if (Column.DataType == typeof(bool))
                            conv = x => XmlConvert.ToString((bool)x);
                        else if (Column.DataType == typeof(string))
                            conv = x => XmlConvert.VerifyXmlChars((string)x);
                        else if (Column.DataType == typeof(float))
                            conv = x => XmlConvert.ToString((float)x);
                        else if (Column.DataType == typeof(byte[]))
                            conv = x => Convert.ToBase64String((byte[])x);
                        else if (Column.DataType == typeof(short))
                            conv = x => XmlConvert.ToString((short)x);
                        else if (Column.DataType == typeof(int))
                            conv = x => XmlConvert.ToString((int)x);
                        else if (Column.DataType == typeof(long))
                            conv = x => XmlConvert.ToString((long)x);
                        else if (Column.DataType == typeof(double))
                            conv = x => XmlConvert.ToString((double)x);
                        else if (Column.DataType == typeof(DateTime))
                        {
                            DateTimeFormat dtFormat;
                            // DateTime columns take their text format from the field type and
                            // subtype metadata rather than from the CLR type.
                            DataTypes dtType = GetFieldType(out dtFormat);
                            var dtConv = DgDateTimeConverter.Create(dtType, dtFormat);
                            conv = x => dtConv.ConvertToString(x);
                        }
                        else if (Column.DataType == typeof(decimal))
                            conv = x => XmlConvert.ToString((decimal)x);
                        else
                        {
                            // Any other CLR type is rejected with dgErINVTYPE, carrying the column
                            // ordinal.
                            string msg = string.Format(CultureInfo.InvariantCulture, 
                                                       MiscMessages.ColumnConverters_ReaderUnavailable,
                                                       ColumnAttributes.SqlType, Column.ColumnName, Column.DataType);
                            throw new dgException(dgErrorNumber.dgErINVTYPE, Column.Ordinal, dgErrorClass.dgEC_SqlServer, msg, "");
                        }
                        // The wrapped delegate is stored, so the cached converter already includes
                        // the DBNull handling.
                        Column.ExtendedProperties[ColumnDataToXmlKey] = conv = GetXmlStringCvtr(conv);
                    }
                    return conv;
                }
            }

            /// <summary>
            /// Mirror of GetXmlStringCvtr: for nullable columns a null string becomes DBNull.Value,
            /// and any other string goes to the typed parser.
            /// </summary>
            private Func<string, object> GetXmlObjectCvtr(Func<string, object> converter)
            {
                if (ColumnAttributes.IsNullable)
                    return s => s == null ? SqlDBNull.Value : converter(s);

                return s => converter(s);
            }

            /// <summary>
            /// Inverse of ToXmlConverter, built and cached the same way under its own key. Strings
            /// are returned unchanged, and byte[] is decoded from Base64.
            /// </summary>
            private Func<string, object> FromXmlConverter
            {
                get
                {
                    Func<string, object> conv;
                    if (!TryGetProp(ColumnDataFromXmlKey, Column.ExtendedProperties, out conv))
                    {
                        if (Column.DataType == typeof(bool))
                            conv = x => XmlConvert.ToBoolean(x);
                        else if (Column.DataType == typeof(string))
                            conv = x => x;
                        else if (Column.DataType == typeof(float))
                            conv = x => XmlConvert.ToSingle(x);
                        else if (Column.DataType == typeof(byte[]))
                            conv = x => Convert.FromBase64String(x);
                        else if (Column.DataType == typeof(short))
                            conv = x => XmlConvert.ToInt16(x);
                        else if (Column.DataType == typeof(int))
                            conv = x => XmlConvert.ToInt32(x);
                        else if (Column.DataType == typeof(long))
                            conv = x => XmlConvert.ToInt64(x);
                        else if (Column.DataType == typeof(double))
                            conv = x => XmlConvert.ToDouble(x);
                        else if (Column.DataType == typeof(DateTime))
                        {
                            DateTimeFormat dtFormat;
                            DataTypes dtType = GetFieldType(out dtFormat);
                            var dtConv = DgDateTimeConverter.Create(dtType, dtFormat);
                            conv = x => dtConv.ConvertFrom(x);
                        }
                        else if (Column.DataType == typeof(decimal))
                            conv = x => XmlConvert.ToDecimal(x);
                        else
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture,
                                                       MiscMessages.ColumnConverters_ReaderUnavailable,
                                                       ColumnAttributes.SqlType, Column.ColumnName, Column.DataType);
                            throw new dgException(dgErrorNumber.dgErINVTYPE, Column.Ordinal, dgErrorClass.dgEC_SqlServer, msg, "");
                        }
                        Column.ExtendedProperties[ColumnDataFromXmlKey] = conv = GetXmlObjectCvtr(conv);
                    }
                    return conv;
                }
            }
            /// <summary>
            /// Parses the XML text and stores the result in the shared row at this column's
            /// ordinal.
            /// </summary>
            public void FromXmlString(string value)
            {
                Row[Column.Ordinal] = FromXmlConverter(value);
            }

            public string ToXmlString()
            {
                return ToXmlConverter(Row[Column.Ordinal]);
            }

            /// <summary>
            /// Captures the ordinal when the reader is built. For nullable columns, IsDBNull is
            /// checked first and yields DBNull.Value. Non-nullable columns call the getter
            /// directly.
            /// </summary>
            private Func<SqlDataReader, object> GetReader<T>(Func<SqlDataReader, int, T> getter)
            {
                int iCol = Column.Ordinal;
                if (ColumnAttributes.IsNullable)
                    return r => r.IsDBNull(iCol) ? (object) SqlDBNull.Value : getter(r, iCol);

                return r => getter(r, iCol);
            }

            /// <summary>
            /// Upper bound for the column's SQL time value, taken from its attributes, used as the
            /// sentinel for DateTime.MaxValue.
            /// </summary>
            private TimeSpan MaxTime => SqlDateTimeHelpers.GetMaxTime(ColumnAttributes as SqlTimeColAttr);
            /// <summary>
            /// A time equal to MaxTime becomes DateTime.MaxValue. Any other time is added to
            /// DateTime.MinValue, so 13:45:00 becomes 0001-01-01 13:45:00.
            /// </summary>
            private DateTime TimeToDateTime(TimeSpan sqlTimeVal)
            {
                return sqlTimeVal == MaxTime ? DateTime.MaxValue : DateTime.MinValue + sqlTimeVal;
            }
            /// <summary>
            /// DateTime.MaxValue goes back to MaxTime. Any other value keeps only its time of day,
            /// and the date part is dropped.
            /// </summary>
            private TimeSpan DateTimeToTime(DateTime dgTimeVal)
            {
                return dgTimeVal == DateTime.MaxValue ? MaxTime : dgTimeVal.TimeOfDay;
            }

            private Func<SqlDataReader, object> GetSqlTimeReader()
            {
                return GetReader((r,i) => TimeToDateTime(r.GetFieldValue<TimeSpan>(i)));
            }

            /// <summary>
            /// The largest datetime2 value for this column's attributes, which is paired with
            /// DateTime.MaxValue.
            /// </summary>
            private DateTime MaxDateTime2 => SqlDateTimeHelpers.GetMaxTimestamp(ColumnAttributes as SqlDateTime2ColAttr);
            /// <summary>
            /// Only the maximum is mapped. Every other datetime2 value, including the minimum,
            /// passes through unchanged.
            /// </summary>
            private DateTime DateTime2ToDateTime(DateTime sqlDateTime2)
            {
                return sqlDateTime2 == MaxDateTime2 ? DateTime.MaxValue : sqlDateTime2;
            }

            private DateTime DateTimeToDateTime2(DateTime dotNetDateTimeVal)
            {
                return dotNetDateTimeVal == DateTime.MaxValue ? MaxDateTime2 : dotNetDateTimeVal;
            }
            private Func<SqlDataReader, object> GetSqlDateTime2Reader()
            {
                return GetReader((r, i) => DateTime2ToDateTime(r.GetFieldValue<DateTime>(i)));
            }

            /// <summary>
            /// Both SQL date bounds map to the DateTime sentinels, so a stored MinDate reads back
            /// as DateTime.MinValue.
            /// </summary>
            private DateTime DateToDateTime(DateTime sqlDateVal)
            {
                if (sqlDateVal == SqlDateTimeHelpers.MaxDate) return DateTime.MaxValue;
                if (sqlDateVal == SqlDateTimeHelpers.MinDate) return DateTime.MinValue;
                return sqlDateVal;
            }
            private DateTime DateTimeToDate(DateTime dotNetDateVal)
            {
                return dotNetDateVal == DateTime.MaxValue ? SqlDateTimeHelpers.MaxDate : 
                       dotNetDateVal == DateTime.MinValue ? SqlDateTimeHelpers.MinDate : dotNetDateVal;
            }
            private Func<SqlDataReader, object> GetSqlDateReader()
            {
                return GetReader((r, i) => DateToDateTime(r.GetFieldValue<DateTime>(i)));
            }

            /// <summary>
            /// Compares through SqlDateTime so the legacy datetime range (1753-01-01 to 9999-12-31
            /// 23:59:59.997) is checked against its own bounds.
            /// </summary>
            private DateTime LegacyDateTimeToDateTime(DateTime sqlDateTimeVal)
            {
                if ((SqlDateTime)sqlDateTimeVal == SqlDateTime.MinValue)
                    return DateTime.MinValue;
                if ((SqlDateTime)sqlDateTimeVal == SqlDateTime.MaxValue)
                    return DateTime.MaxValue;
                return sqlDateTimeVal;
            }

            /// <summary>
            /// The sentinels map to the SqlDateTime bounds. For a column whose field type is Time,
            /// the date is replaced by the SqlDateTime minimum date and sub-seconds are dropped, so
            /// 14:05:07.250 becomes 1753-01-01 14:05:07. Other values pass unchanged.
            /// </summary>
            private DateTime DateTimeToLegacyDateTime(DateTime dotNetDateTimeVal)
            {
                if (dotNetDateTimeVal == DateTime.MinValue)
                    return SqlDateTime.MinValue.Value;
                if (dotNetDateTimeVal == DateTime.MaxValue)
                    return SqlDateTime.MaxValue.Value;
                DateTimeFormat dateTimeSubType;
                if (GetFieldType(out dateTimeSubType) == DataTypes.Time)
                {
                    // Lose the thousandths
                    DateTime legacyMinDate = SqlDateTime.MinValue.Value;
                    return new DateTime(legacyMinDate.Year, legacyMinDate.Month, legacyMinDate.Day, 
                                        dotNetDateTimeVal.Hour, dotNetDateTimeVal.Minute, dotNetDateTimeVal.Second);
                }
                return dotNetDateTimeVal;
            }

            private Func<SqlDataReader, object> GetSqlLegacyDateTimeReader()
            {
                return GetReader((r, i) => LegacyDateTimeToDateTime(r.GetFieldValue<DateTime>(i)));
            }

            /// <summary>
            /// Bounds of the SQL smalldatetime type, which has minute precision. Values equal to
            /// these bounds are paired with DateTime.MinValue and DateTime.MaxValue.
            /// </summary>
            private static readonly DateTime s_smalldatetimeMax = new DateTime(2079, 6, 6, 23, 59, 0);
            private static readonly DateTime s_smalldatetimeMin = new DateTime(1900, 1, 1, 0, 0, 0);
            private DateTime SmallDateTimeToDateTime(DateTime sqlSmalDateTimeVal)
            {
                if (sqlSmalDateTimeVal == s_smalldatetimeMin)
                    return DateTime.MinValue;
                if (sqlSmalDateTimeVal == s_smalldatetimeMax)
                    return DateTime.MaxValue;
                return sqlSmalDateTimeVal;
            }
            private DateTime DateTimeToSmallDateTime(DateTime dotNetDateTimeVal)
            {
                if (dotNetDateTimeVal == DateTime.MinValue) return s_smalldatetimeMin;
                if (dotNetDateTimeVal == DateTime.MaxValue) return s_smalldatetimeMax;
                return dotNetDateTimeVal;
            }
            private Func<SqlDataReader, object> GetSqlSmallDateTimeReader()
            {
                return GetReader((r, i) => SmallDateTimeToDateTime(r.GetFieldValue<DateTime>(i)));
            }
            /// <summary>
            /// Builds and caches a typed getter for this column. byte[] is read through SqlBinary
            /// and unwrapped. DateTime columns choose their mapping by SqlType, so the same CLR
            /// type reads differently for time, date, datetime2, datetime and smalldatetime.
            /// </summary>
            public Func<SqlDataReader, object> Reader
            {
                get
                {
                    Func<SqlDataReader, object> readerFx;
                    if (!TryGetProp(ColumnDataAsyncReaderKey, Column.ExtendedProperties, out readerFx))
                    {
                        Type type = Column.DataType;
                        readerFx = null;
                        if (type == typeof(bool))
                            readerFx = GetReader((r, i) => r.GetFieldValue<bool>(i));
                        else if (type == typeof(string))
                            readerFx = GetReader((r, i) => r.GetFieldValue<string>(i));
                        else if (type == typeof(float))
                            readerFx = GetReader((r, i) => r.GetFieldValue<float>(i));
                        else if (type == typeof(byte[]))
                            readerFx = GetReader((r, i) => r.GetFieldValue<SqlBinary>(i).Value);
                        else if (type == typeof(short))
                            readerFx = GetReader((r, i) => r.GetFieldValue<short>(i));                        
                        else if (type == typeof(int))
                            readerFx = GetReader((r, i) => r.GetFieldValue<int>(i));
                        else if (type == typeof(long))
                            readerFx = GetReader((r, i) => r.GetFieldValue<long>(i));
                        else if (type == typeof(double))
                            readerFx = GetReader((r, i) => r.GetFieldValue<double>(i));
                        else if (type == typeof(decimal))
                            readerFx = GetReader((r, i) => r.GetFieldValue<decimal>(i));
                        else if (type == typeof(DateTime))
                        {
                            switch (ColumnAttributes.SqlType)
                            {
                                case SqlDbType.Time:
                                    readerFx = GetSqlTimeReader();
                                    break;
                                case SqlDbType.DateTime2:
                                    readerFx = GetSqlDateTime2Reader();
                                    break;
                                case SqlDbType.Date:
                                    readerFx = GetSqlDateReader();
                                    break;
                                case SqlDbType.DateTime:
                                    readerFx = GetSqlLegacyDateTimeReader();
                                    break;
                                case SqlDbType.SmallDateTime:
                                    readerFx = GetSqlSmallDateTimeReader();
                                    break;
                            }
                        }
                        // Reached both for unsupported CLR types and for DateTime columns whose
                        // SqlType is none of the five handled cases.
                        if (readerFx == null)
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, 
                                                       MiscMessages.ColumnConverters_ReaderUnavailable,
                                                       ColumnAttributes.SqlType, Column.ColumnName, type);
                            throw new dgException(dgErrorNumber.dgErINVTYPE, Column.Ordinal, dgErrorClass.dgEC_SqlServer, msg, "");
                        }
                        Column.ExtendedProperties[ColumnDataAsyncReaderKey] = readerFx;
                    }
                    return readerFx;
                }
            }

            /// <summary>
            /// Converts a client-side value into the value written for the column's SqlType,
            /// undoing the sentinel mapping that the Reader applies. Non-DateTime columns are
            /// returned unchanged. The result is cached under its own column key.
            /// </summary>
            public Func<object, object> DgToSqlValue
            {
                get
                {
                    Func<object, object> cvt;
                    if (!TryGetProp(ColumnDataDgReaderKey, Column.ExtendedProperties, out cvt))
                    {
                        var t = Column.DataType;
                        if (t == typeof(DateTime))
                        {
                            switch (ColumnAttributes.SqlType)
                            {
                                case SqlDbType.Time:
                                    cvt = o => DateTimeToTime((DateTime) o);
                                    break;
                                case SqlDbType.DateTime2:
                                    cvt = o => DateTimeToDateTime2((DateTime) o);
                                    break;
                                case SqlDbType.Date:
                                    cvt = o => DateTimeToDate((DateTime) o);
                                    break;
                                case SqlDbType.DateTime:
                                    cvt = o => DateTimeToLegacyDateTime((DateTime) o);
                                    break;
                                case SqlDbType.SmallDateTime:
                                    cvt = o => DateTimeToSmallDateTime((DateTime)o);
                                    break;
                            }
                        }
                        else
                        {
                            // No conversion needed
                            cvt = o => o;
                        }
                        Column.ExtendedProperties[ColumnDataDgReaderKey] = cvt;

                    }
                    return cvt;
                }
            }
        }

        /// <summary>
        /// The table key holds the ColumnConverters instance, and the four column keys hold the
        /// cached delegates. The DgReader key stores the DgToSqlValue converter.
        /// </summary>
        private const string TableColXmlConvertersKey = "__CYRIVO__ColumnConverters";
        private const string ColumnDataToXmlKey       = "__CYRIVO__ToXml";
        private const string ColumnDataFromXmlKey     = "__CYRIVO__FromXml";
        private const string ColumnDataAsyncReaderKey = "__CYRIVO__AsyncReader";
        private const string ColumnDataDgReaderKey    = "__CYRIVO__DgReader";

        private readonly DataColumnCollection m_cols;

        /// <summary>
        /// Returns true whenever the key is present. If the stored object is not a T, the value
        /// comes back null while the result is still true.
        /// </summary>
        private static bool TryGetProp<T>(string key, PropertyCollection props, out T value) where T : class
        {
            if (props.ContainsKey(key))
            {
                value = props[key] as T;
                return true;
            }
            value = null;
            return false;
        }
        /// <summary>
        /// Reuses the instance cached on the table if there is one, so fmtAttr is only used on the
        /// first call for a given table.
        /// </summary>
        public static ColumnConverters FromTable(SqlColFormat fmtAttr, DataTable table, object[] xmlAccessRow = null)
        {
            PropertyCollection extendedProperties = table.ExtendedProperties;
            ColumnConverters convFx;
            if (!TryGetProp(TableColXmlConvertersKey, extendedProperties, out convFx))
            {
                convFx = new ColumnConverters(fmtAttr, table);
                extendedProperties[TableColXmlConvertersKey] = convFx;
            }
            // RowValues is replaced on every call, and set to null when xmlAccessRow is omitted.
            // Converters handed out earlier keep the array they were given until they are
            // enumerated again.
            convFx.RowValues = xmlAccessRow;
            return convFx;
        }
        /// <summary>
        /// Creates one ColumnData per column and looks up sqlFormat.Columns by that column's
        /// ordinal, so the format must cover every table column.
        /// </summary>
        private ColumnConverters(SqlColFormat sqlFormat, DataTable table)
        {
            m_cols = table.Columns;
            Converters = 
                (from c in m_cols.Cast<DataColumn>()
                 select new ColumnData(sqlFormat.Columns[c.Ordinal], c)).ToArray();
        }
        private object[] RowValues { get; set; }
        private ColumnData[] Converters { get; }
        /// <summary>
        /// Resolves the name through the table's column collection, then delegates to the ordinal
        /// lookup.
        /// </summary>
        public ISqlColumnData Get(string columnName)
        {
            return Get(m_cols[columnName].Ordinal);
        }
        /// <summary>
        /// Returns the converter without assigning Row, so its Row is whatever the last enumeration
        /// set.
        /// </summary>
        public ISqlColumnData Get(int ordinal)
        {
            return Converters[ordinal];
        }

        /// <summary>
        /// Assigns the current RowValues to each converter as it is yielded, so every converter in
        /// one pass shares the same row array.
        /// </summary>
        public IEnumerator<ISqlColumnData> GetEnumerator()
        {
            foreach (ColumnData c in Converters)
            {
                c.Row = RowValues;
                yield return c;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
