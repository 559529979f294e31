/*
 * Imports a delimited text file into a server file member, one record per line. Copy opens the
 * member for writing, takes the first record format from a new data set and builds a date/time
 * converter for each Date, Time or Timestamp column. It then loops over the text file: it prepares
 * a row with default values, fills it field by field through PopulateRow, writes it with AddRecord
 * and clears the data set. PopulateRow reads the fields in column order through
 * GetQuotedFieldValue or GetFieldValue, consuming the field delimiter between them, and
 * ConsumeRecordSeparator takes the line break after each record. Options must be set before Copy
 * runs, since the parsers read their delimiters from it.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client.CopyData
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    class CopyFromImportFile
    {
        /// <summary>
        /// Date/time converters keyed by column name. DtConverters creates the dictionary lazily,
        /// and Copy fills it before any row is parsed.
        /// </summary>
        Dictionary<string, DgDateTimeConverter> m_dtConverters;

        public CopyFromImportFile()
        {
            DataFile = string.Empty;
            File = string.Empty;
            Member = string.Empty;
            Connection = null;
            m_dtConverters = null;
        }

        public string DataFile { get; set; }
        public string File { get; set; }
        public string Member { get; set;}
        public AdgConnection Connection { get; set;}
        public CopyFromImportFileOptions Options { get; set; }
        

        public void Copy()
        {
            // Closed on leaving, also after a bad line, so that the member is not left open on the server.
            using FileAdapter FA = new FileAdapter(Connection, File, Member);
            FA.OpenAttributes.FileLocks = FileLocks.Auto;
            FA.AccessMode = AccessMode.Write;

            // we only need the first format
            AdgDataSet Ads;
            // The data set from OpenNewAdgDataSet supplies the columns of its first table, which
            // define both the fields to parse and the converters to build.
            FA.OpenNewAdgDataSet(out Ads);
            string FormatName = Ads.GetFormatName(0);
            FA.SetFormat(FormatName);


            PrintFieldAttr PFA;
            DgDateTimeConverter conv;
            DataTypes dt;

            // Converters are added with Dictionary.Add, which throws on a column name that is
            // already present, for example if Copy runs twice on the same instance.
            foreach (DataColumn column in Ads.Tables[0].Columns)
            {
                FieldAttr FA1 = new FieldAttr();
                FA1.FromColumn(column, out PFA);
                conv = null;
                dt = FA1.fieldType.DataType;
                // Only the three date and time types need a converter. PopulateRow looks the
                // converter up by column name when it parses such a field.
                switch (dt)
                {
                    case DataTypes.Date:
                    case DataTypes.Time:
                    case DataTypes.Timestamp:
                        conv = DgDateTimeConverter.Create(
                            dt, FA1.fieldType.DateTime, null, null);
                        DtConverters.Add(column.ColumnName, conv);
                        break;
                }
            }


            using (StreamReader reader = new StreamReader(DataFile))
            {
                // Each pass of the loop handles one record. The data set holds a single row at a
                // time and is cleared after the row is written.
                while (reader.EndOfStream == false)
                {
                    // The row gets default values first, then PopulateRow overwrites each column
                    // with the parsed field.
                    DataRow NewRow = Ads.PrepareRow(0);
                    AdgTable.SetRowDefaultValues(NewRow);
                    Ads.AddPreparedRowAndSetActive(0);

                    // read line
                    PopulateRow(NewRow, reader);

                    FA.AddRecord(Ads);
                    // clear after write
                    Ads.Clear();
                    // Must run after the row is written, so that the next pass starts at the first
                    // field of the next line.
                    ConsumeRecordSeparator(reader);
                }
            }
        }

        Dictionary<string, DgDateTimeConverter> DtConverters
        {
            get
            {
                if (m_dtConverters == null)
                {
                    m_dtConverters = new Dictionary<string, DgDateTimeConverter>();
                }
                return m_dtConverters;
            }
        }

        /// <summary>
        /// Parses one record from the reader into newRow, taking the columns in table order and
        /// dispatching on each column's fieldType extended property. An unknown type throws
        /// NotImplementedException and stops the copy.
        /// </summary>
        void PopulateRow(DataRow newRow, StreamReader reader)
        {
            string strValue;

            foreach (DataColumn column in newRow.Table.Columns)
            {
                if (column.Ordinal > 0)
                {
                    // The delimiter comes before every field except the first, so the reader
                    // stands on the field's first character when the field is parsed.
                    ConsumeSeparator(reader, Options.FieldDelimiter);
                }
                string fieldType = column.ExtendedProperties["fieldType"].ToString();
                switch (fieldType)
                {
                    case "Char":
                        // A column without a length property yields an empty string here, which
                        // Convert.ToInt32 rejects with a FormatException.
                        int length = Convert.ToInt32(GetPropertyValue(column, "length"), CultureInfo.InvariantCulture);
                        strValue = GetQuotedFieldValue(reader, length);
                        newRow[column.Ordinal] = strValue;
                        break;
                    case "Zoned":
                    case "Packed":
                    case "Binary":
                        int precision = Convert.ToInt32(GetPropertyValue(column, "precision"), CultureInfo.InvariantCulture);
                        int scale = Convert.ToInt32(GetPropertyValue(column, "scale", "0"), CultureInfo.InvariantCulture);
                        strValue = GetFieldValue(reader);
                        // Numbers are parsed with the invariant culture, so the file must use '.'
                        // as the decimal point. An empty or non-numeric field throws
                        // FormatException.
                        decimal value = decimal.Parse(strValue, CultureInfo.InvariantCulture);
                        newRow[column.Ordinal] = value;
                        break;
                    case "Date":
                    case "Time":
                    case "Timestamp":
                        strValue = GetFieldValue(reader);
                        // Uses the converter that Copy built for this column; the cast expects it
                        // to return a DateTime.
                        DateTime dt = (DateTime)DtConverters[column.ColumnName].ConvertFromString(strValue);
                        newRow[column.Ordinal] = dt;
                        break;
                    default:
                        throw new NotImplementedException("DataType '" + fieldType + "' not implemented");
                }
            }
        }

        /// <summary>
        /// Consumes one character only when it equals the delimiter. Otherwise nothing is read, so
        /// a missing delimiter is not reported here.
        /// </summary>
        static void ConsumeSeparator(StreamReader reader, Delimiter delimiter)
        {
            if ((Delimiter)((char)reader.Peek()) == delimiter)
            {
                reader.Read();
            }
        }

        /// <summary>
        /// Consumes one line break, plus a second break character only when it differs from the
        /// first. So CR LF and LF CR count as one break, while LF LF consumes only the first LF.
        /// Any other character is left in place.
        /// </summary>
        static void ConsumeRecordSeparator(StreamReader reader)
        {
            if (reader.EndOfStream)
            {
                return;
            }
            char c1 = (char)reader.Peek();
            if (c1 == '\r' || c1 == '\n')
            {
                reader.Read();
                if (reader.EndOfStream)
                {
                    return;
                }
                char c2 = (char)reader.Peek();
                if (c2 == '\r' || c2 == '\n')
                {
                    if (c1 != c2) reader.Read();
                }
            }
        }

        /// <summary>
        /// Reads a Char field. With a string delimiter the field must start with it, and a doubled
        /// delimiter inside stands for one delimiter, so "a""b" yields a"b. The first single
        /// closing delimiter ends the field without consuming what follows. Without a string
        /// delimiter, the field runs to the field delimiter, a line break or the end of the stream.
        /// </summary>
        string GetQuotedFieldValue(StreamReader reader, int fieldLength)
        {
            char fieldDelimiter = (char)Options.FieldDelimiter;
            char stringDelimiter = Options.StringDelimiter.IsStarNone ? default(char) : (char)Options.StringDelimiter;

            if (!Options.StringDelimiter.IsStarNone)
            {
                char chDelimiter = (char)reader.Read();
                if (chDelimiter != stringDelimiter)
                {
                    throw new Exception("Expected Quoted string but first " +
                        String.Format("character is {0}", chDelimiter));
                }
            }
            StringBuilder sbValue = new StringBuilder(fieldLength);
            int peek;
            char ch;
            while (true)
            {
                peek = reader.Peek();
                if (Options.StringDelimiter.IsStarNone)
                {
                    if (peek < 0) break;
                    ch = (char)peek;
                    if (ch == fieldDelimiter || ch == '\r' || ch == '\n') break;
                    ch = (char)reader.Read();
                }
                else
                {
                    // Running out of input before the closing delimiter is an error, not a
                    // shortened value.
                    if (peek < 0)
                        throw new Exception(MiscMessages.CopyFromImportFile_ExpectCloseQuote);
                    ch = (char)reader.Read();
                    if (ch == stringDelimiter)
                    {
                        peek = reader.Peek();
                        if (peek < 0) break;
                        ch = (char)peek;
                        if (ch != stringDelimiter) break;
                        ch = (char)reader.Read();
                    }
                }
                sbValue.Append(ch);
            }
            // Values longer than the column are cut to its length: with length 3, "abcde" becomes
            // "abc".
            if (sbValue.Length > fieldLength) sbValue.Length = fieldLength;
            return sbValue.ToString();
        }

        /// <summary>
        /// Reads an unquoted field and leaves the character that stops it unread, for
        /// ConsumeSeparator or ConsumeRecordSeparator to handle.
        /// </summary>
        string GetFieldValue(StreamReader reader)
        {
            char fieldDelimiter = (char)Options.FieldDelimiter;
            StringBuilder sbValue = new StringBuilder();
            while (true)
            {
                int peek = reader.Peek();
                // Unquoted values run to the next field delimiter, the line break or the end of
                // the stream.
                if (peek < 0) break;
                char ch = (char)peek;
                if (ch == fieldDelimiter || ch == '\r' || ch == '\n') break;
                ch = (char)reader.Read();
                sbValue.Append(ch);
            }
            return sbValue.ToString();
        }

        static string GetPropertyValue(DataColumn column, string keyword)
        {
            return GetPropertyValue(column, keyword, string.Empty);
        }

        /// <summary>
        /// Returns the extended property as text, or defaultValue when the column has no such
        /// property.
        /// </summary>
        static string GetPropertyValue(DataColumn column, string keyword, string defaultValue)
        {
            object value = column.ExtendedProperties[keyword];
            if (value == null)
            {
                return defaultValue;
            }
            else
            {
                return value.ToString();
            }
        }
    }
}
