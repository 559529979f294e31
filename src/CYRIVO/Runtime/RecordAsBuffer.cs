using System;
using System.Data;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.Runtime {
  /// <summary>
  /// Represents a record as buffer in which each field is formatted
  /// according to the definition in the format definition (ssi file).
  /// </summary>
  public static class RecordAsBuffer {
    /// <summary>
    /// Converts the current record within the specified dataset into
    /// a string format, formatted according to the format as pecified by the
    /// record's format name.
    /// </summary>
    /// <param name="dataSet">DataSet instance containing the record to be converted</param>
    /// <param name="formatName">Format name to which the current record conforms</param>
    /// <param name="buffer">Output string in which format the output would be</param>
    public static bool RecordToBuffer(AdgDataSet dataSet, string formatName, out string buffer) {
      StringBuilder builder = RecordToBuffer(dataSet, formatName);
      buffer = builder.ToString();
      return true;
    }

    public static StringBuilder RecordToBuffer(AdgDataSet dataSet, string formatName) {
      if (dataSet == null) {
        throw new ArgumentNullException("dataSet");
      }

      // Get to the correct format; an rrn of -1 leaves its active row, the current record
      dataSet.SetActive(formatName, -1);

      // Now pass it to the internal method which would dump the contents of the row.
      return DumpRecord(dataSet.ActiveRow);
    }

    public static StringBuilder RecordToBuffer(AdgDataSet dataSet, int formatIndex) {
      if (dataSet == null) {
        throw new ArgumentNullException("dataSet");
      }

      // Get to the correct format; an rrn of -1 leaves its active row, the current record
      dataSet.SetActive(formatIndex, -1);

      // Now pass it to the internal method which would dump the contents of the row.
      return DumpRecord(dataSet.ActiveRow);
    }

    private static StringBuilder DumpRecord(DataRow row) {
      DataTable table = row.Table;
      StringBuilder strBuilder = new StringBuilder();

      foreach (DataColumn column in table.Columns) {
        // Do not consider inhibits.
        if ((int.Parse((string)column.ExtendedProperties["direction"], NumberFormatInfo.InvariantInfo) & 2) == 2) {
          strBuilder.Append(FromColumn(row, column));
        }
      }

      return strBuilder;
    }

    /// <summary>
    /// Converts a column to its string equivalent
    /// </summary>
    /// <param name="row">Row containing the column</param>
    /// <param name="col">Column whose contents has to be converted</param>
    /// <returns>Converted column value</returns>
    internal static string FromColumn(DataRow row, DataColumn col) {
      PropertyCollection props = col.ExtendedProperties;

      DataTypes type = (DataTypes)Enum.Parse(typeof(DataTypes), props["fieldType"] as string);
      return GetColumnsAsString(row, col, props, type);
    }

    private static string GetColumnsAsString(DataRow row, DataColumn col, PropertyCollection props, DataTypes type) {
      NumberFormatInfo culture = NumberFormatInfo.CurrentInfo;

      switch (type) {
        case DataTypes.Packed: {
            // Culture-dependent parse of the field metadata; the value is fitted to the field's
            // precision and scale, since the packed writer packs the digits as the value has them.
            int precision = int.Parse(props["precision"] as string, culture);
            int scale = int.Parse(props["scale"] as string, culture);

            decimal value = (decimal)row[col];
            return DataConversions.MapFromPacked(DataConversions.FixateDecimal(precision, scale, value, false), precision);
          }
        case DataTypes.Zoned: {
            int precision = int.Parse(props["precision"] as string, culture);
            int scale = int.Parse(props["scale"] as string, culture);

            decimal value = (decimal)row[col];
            // Zoned fields use one character per digit, with the sign kept only in the last digit.
            return DataConversions.DecimalToMemUnits(value, (precision - scale), scale);
          }

        case DataTypes.Binary: {
            int precision = int.Parse(props["precision"] as string, culture);
            int scale = int.Parse(props["scale"] as string, culture);
            decimal value = (decimal)row[col];
            return BinaryToString(value, precision, scale);
          }

        case DataTypes.Date:
        case DataTypes.Time:
        case DataTypes.Timestamp: {
            DateTime value = (DateTime)row[col];
            DateTimeFormat dateFormat = (DateTimeFormat)int.Parse(props["subType"] as string, culture);

            string format = string.Empty;
            switch (type) {
              case DataTypes.Date:
                format = GetDateFormatString(dateFormat);
                break;
              case DataTypes.Time:
                format = GetTimeFormatString(dateFormat);
                break;
              case DataTypes.Timestamp:
                format = GetTimestampFormatString();
                break;
            }

            // Invariant, as the reader parses it, so ':' and '/' are written as they stand.
            return value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
          }

        case DataTypes.Char: {
            int length = int.Parse(props["length"] as string, culture);
            // Pads with spaces only; a longer value is not cut to the field length.
            return ((string)row[col]).PadRight(length);
          }

        case DataTypes.Print: {
            DataTypes printType = (DataTypes)Enum.Parse(typeof(DataTypes), props["printDataType"] as string);
            // Print fields are encoded with their underlying data type, taken from
            // "printDataType".
            return GetColumnsAsString(row, col, props, printType);
          }

        case DataTypes.Integer: {
            bool is16Bit = (col.DataType == typeof(Int16));
            // 16-bit columns take 2 characters and all others take 4, written big-endian.
            return ConvertIntBytesToString(is16Bit ? 2 : 4, (Int64)((is16Bit) ? ((Int16)row[col]) : ((Int32)row[col])));
          }

        case DataTypes.Boolean: {
            bool boolValue = (bool)row[col];
            // A flag is stored as a 2-character integer holding 1 or 0.
            return ConvertIntBytesToString(2, (boolValue == true) ? 1 : 0);
          }

        case DataTypes.Hex: {
            byte[] value = (byte[])row[col];
            // One character per byte, matching the reader, which keeps code % 256.
            return new string(value.Select(b => Convert.ToChar(b)).ToArray());
          }

        default:
          throw new ArgumentException(string.Format(WinformsMessages.Culture, WinformsMessages.RecordAsBuffer_InvFieldTypeFmt, type.ToString()), "type");
      }
    }

    private static string BinaryToString(decimal value, int precision, int scale) {
      if (scale > (int)DataConversions.Limits.MaxDigits) {
        throw new ArgumentException(string.Format(WinformsMessages.Culture, WinformsMessages.DataConversions_PrecOverflowFmt, (int)DataConversions.Limits.MaxDigits), "precision");
      }
      // Scales the value to an integer before it is encoded; 12.34 with scale 2 is stored as 1234.
      value = value * DataConversions.PowersOfTen.ElementAt(scale);
      return ConvertDecimalBytesToString(value, precision);
    }

    private static string ConvertDecimalBytesToString(decimal value, int precision) {
      // The character width follows precision: up to 4 digits use 2, up to 9 use 4, and larger
      // precisions use 8.
      return ConvertIntBytesToString(precision <= 4 ? 2 : precision <= 9 ? 4 : 8, (Int64)value);
    }

    private static string ConvertIntBytesToString(int loopEnd, Int64 value) {
      string retValue = string.Empty;
      for (int i = 0; i < loopEnd; i++) {
        // Builds the value big-endian by putting each low byte in front; 258 over 2 characters
        // becomes (char)1 followed by (char)2.
        retValue = System.Convert.ToChar(value & 0xff).ToString() + retValue;
        value = value >> 8;
      }
      return retValue;
    }

    /// <summary>
    /// Returns a date format string given a DGCore.DateTimeFormat value
    /// </summary>
    /// <param name="format">DGCore.DateTimeFormat value which indicates the date format</param>
    /// <returns>Returns the date format</returns>
    public static string GetDateFormatString(DateTimeFormat format) {
      string backETimeString = "";

      switch (format) {
        case DateTimeFormat.ISO:
        case DateTimeFormat.JIS:
          backETimeString = "yyyy-MM-dd";
          break;

        case DateTimeFormat.EUR:
          backETimeString = "dd.MM.yyyy";
          break;

        case DateTimeFormat.USA:
          backETimeString = "MM/dd/yyyy";
          break;

        case DateTimeFormat.YMD:
          backETimeString = "yy/MM/dd";
          break;

        case DateTimeFormat.MDY:
          backETimeString = "MM/dd/yy";
          break;

        case DateTimeFormat.DMY:
          backETimeString = "dd/MM/yy";
          break;
      }

      return backETimeString;
    }

    public static string GetDateFormatStringNoSeparator(DateTimeFormat dateFormat) {
      string dateStr = string.Empty;
      switch (dateFormat) {
        case DateTimeFormat.ISO:
        case DateTimeFormat.JIS:
          dateStr = "yyyyMMdd";
          break;

        case DateTimeFormat.EUR:
          dateStr = "ddMMyyyy";
          break;

        case DateTimeFormat.USA:
          dateStr = "MMddyyyy";
          break;

        case DateTimeFormat.YMD:
          dateStr = "yyMMdd";
          break;

        case DateTimeFormat.MDY:
          dateStr = "MMddyy";
          break;

        case DateTimeFormat.DMY:
          dateStr = "ddMMyy";
          break;
      }

      return dateStr;
    }

    public static string GetDateFormatStringNoSeparator(string dateFormat) {
      if (dateFormat == null) {
        throw new ArgumentNullException("dateFormat");
      }
      string dateStr = string.Empty;
      switch (dateFormat.ToUpper(CultureInfo.CurrentCulture)) {
        case "ISO":
        case "JIS":
          dateStr = "yyyyMMdd";
          break;

        case "EUR":
          dateStr = "ddMMyyyy";
          break;

        case "USA":
          dateStr = "MMddyyyy";
          break;

        case "YMD":
          dateStr = "yyMMdd";
          break;

        case "MDY":
          dateStr = "MMddyy";
          break;

        case "DMY":
          dateStr = "ddMMyy";
          break;
      }

      return dateStr;
    }

    /// <summary>
    /// Returns a time format string given a DGCore.DateTimeFormat value
    /// </summary>
    /// <param name="format">DGCore.DateTimeFormat value which indicates the time format</param>
    /// <returns>Returns the date format</returns>
    public static string GetTimeFormatString(DateTimeFormat format) {
      string backETimeString = "";

      switch (format) {
        case DateTimeFormat.ISO:
        case DateTimeFormat.EUR:
          backETimeString = "HH.mm.ss";
          break;

        case DateTimeFormat.USA:
          // "t\\M" writes the first letter of AM/PM followed by a literal M.
          backETimeString = "hh:mm t\\M";
          break;

        case DateTimeFormat.JIS:
        case DateTimeFormat.HMS:
          backETimeString = "HH:mm:ss";
          break;
      }

      return backETimeString;
    }

    /// <summary>
    /// Returns a timestamp format string.
    /// </summary>
    /// <returns></returns>
    public static string GetTimestampFormatString() {
      // Fixed-width at 26 characters; the reader takes exactly format.Length characters.
      return "yyyy-MM-dd-HH.mm.ss.ffffff";
    }

    /// <summary>
    /// Formats a string into the specified record object.
    /// </summary>
    /// <param name="row">Record with which the string has to be formatted</param>
    /// <param name="buffer">Input string from which output has to be formatted.</param>
    public static bool BufferToRecord(DataRow row, string buffer) {
      if (row == null) {
        throw new ArgumentNullException("row");
      }
      // The builder is used up field by field, because every ToColumn call removes the characters
      // it reads.
      StringBuilder strBuilder = new StringBuilder(buffer);
      foreach (DataColumn col in row.Table.Columns) {
        ToColumn(row, col, strBuilder);
      }

      return true;
    }

    public static bool BufferToRecord(AdgDataSet dataSet, string formatName, string buffer) {
      if (dataSet == null) {
        throw new ArgumentNullException("dataSet");
      }

      StringBuilder strBuilder = new StringBuilder(buffer);
      dataSet.SetActive(formatName, -1);
      DataRow row = dataSet.ActiveRow;

      foreach (DataColumn column in row.Table.Columns) {
        // Do not consider inhibits.
        ToColumn(row, column, strBuilder);
      }
      return true;
    }

    private static void ToColumn(DataRow row, DataColumn col, StringBuilder buffer) {
      // Only fields with direction bit 4 are read, and a skipped field takes nothing from the
      // buffer; this must match the writer's layout.
      if ((int.Parse((string)col.ExtendedProperties["direction"], NumberFormatInfo.InvariantInfo) & 4) != 4) {
        return;
      }
      DataTypes type = (DataTypes)Enum.Parse(typeof(DataTypes), col.ExtendedProperties["fieldType"] as string);
      SetColumnFromString(row, col, type, buffer);
    }

    /// <summary>
    /// Sets the value of the column given a string buffer
    /// </summary>
    /// <param name="row">Row containing the column</param>
    /// <param name="col">Column whose value is to be set</param>
    /// <param name="type">DataType for the column</param>
    /// <param name="buffer">StringBuilder containing the user entered data</param>
    private static void SetColumnFromString(DataRow row, DataColumn col, DataTypes type, StringBuilder buffer) {
      PropertyCollection props = col.ExtendedProperties;

      NumberFormatInfo culture = NumberFormatInfo.CurrentInfo;
      string bufferString;
      switch (type) {
        case DataTypes.Packed: {
            int precision = int.Parse(props["precision"] as string, culture);
            int scale = int.Parse(props["scale"] as string, culture);

            // Reads the same byte count that MapFromPacked writes for this precision.
            bufferString = buffer.ToString(0, precision / 2 + 1);
            row[col] = DataConversions.MapToPacked(bufferString, scale);
            buffer.Remove(0, precision / 2 + 1);
            break;
          }

        case DataTypes.Zoned: {
            int precision = int.Parse(props["precision"] as string, culture);
            int scale = int.Parse(props["scale"] as string, culture);

            bufferString = buffer.ToString(0, precision);
            row[col] = DataConversions.MemUnitsToDecimal(bufferString, (precision - scale), scale);
            buffer.Remove(0, precision);
            break;
          }

        case DataTypes.Binary: {
            int precision = int.Parse(props["precision"] as string, culture);
            int scale = int.Parse(props["scale"] as string, culture);
            row[col] = StringToBinary(buffer, precision, scale);
            break;
          }

        case DataTypes.Date:
        case DataTypes.Time:
        case DataTypes.Timestamp: {
            bufferString = props["subType"] as string;
            DateTimeFormat dateFormat = (DateTimeFormat)int.Parse(bufferString, CultureInfo.CurrentCulture);

            string format = "";
            switch (type) {
              case DataTypes.Date:
                format = GetDateFormatString(dateFormat);
                break;
              case DataTypes.Time:
                format = GetTimeFormatString(dateFormat);
                break;
              case DataTypes.Timestamp:
                format = GetTimestampFormatString();
                break;
            }

            // The format string's length is taken as the field width, so every format used must
            // produce fixed-length text.
            bufferString = buffer.ToString(0, format.Length);
            buffer.Remove(0, format.Length);
            row[col] = DateTime.ParseExact(bufferString, format, CultureInfo.InvariantCulture);
            break;
          }

        case DataTypes.Char: {
            int length = int.Parse(props["length"] as string, culture);

            bufferString = buffer.ToString(0, length);
            buffer.Remove(0, length);
            row[col] = bufferString;
            break;
          }

        case DataTypes.Print: {
            bufferString = props["printDataType"] as string;
            DataTypes printType = (DataTypes)Enum.Parse(typeof(DataTypes), bufferString);
            SetColumnFromString(row, col, printType, buffer);
            break;
          }

        case DataTypes.Integer: {
            bool is16Bit = (col.DataType == typeof(Int16));
            int numChars = (is16Bit ? 2 : 4);

            bufferString = buffer.ToString(0, numChars);
            buffer.Remove(0, numChars);

            if (is16Bit) {
              row[col] = (Int16)ConvertStringToIntBytes(bufferString);
            } else {
              row[col] = (Int32)ConvertStringToIntBytes(bufferString);
            }
            break;
          }

        case DataTypes.Boolean: {
            bufferString = buffer.ToString(0, 2);
            buffer.Remove(0, 2);
            // Any non-zero value reads as true.
            row[col] = ((Int16)ConvertStringToIntBytes(bufferString) != 0);
            break;
          }

        case DataTypes.Hex: {
            int length = int.Parse(props["length"] as string, culture);
            char[] bufferBytes = buffer.ToString(0, length).ToCharArray();
            buffer.Remove(0, length);
            // Keeps the low byte of each character.
            row[col] = bufferBytes.Select(c => (byte)(((short)c) % 256)).ToArray();
            break;
          }

        default:
          throw new ArgumentException(string.Format(WinformsMessages.Culture, WinformsMessages.RecordAsBuffer_InvFieldTypeFmt, type.ToString()), "type");
      }

    }

    private static decimal StringToBinary(StringBuilder buffer, int precision, int scale) {
      if (scale > (int)DataConversions.Limits.MaxDigits) {
        throw new ArgumentException(string.Format(WinformsMessages.Culture, WinformsMessages.DataConversions_PrecOverflowFmt, (int)DataConversions.Limits.MaxDigits), "scale");
      }
      decimal retValue = ConvertStringToDecimalBytes(buffer, precision);
      // Undoes the scaling done on write; 1234 with scale 2 reads as 12.34.
      return retValue * DataConversions.InversePowersOfTen.ElementAt(scale);
    }

    private static decimal ConvertStringToDecimalBytes(StringBuilder buffer, int precision) {
      int numChars = (precision <= 4 ? 2 : precision <= 9 ? 4 : 8);
      string buffString = buffer.ToString(0, numChars);
      buffer.Remove(0, numChars);
      return (decimal)((ConvertStringToIntBytes(buffString) << (64 - 8 * numChars)) >> (64 - 8 * numChars));
    }

    private static Int64 ConvertStringToIntBytes(string value) {
      Int64 retValue = 0;
      for (int i = 0; i < value.Length; i++) {
        // Big-endian accumulation of character codes. The result is not sign-extended, so the
        // callers restore a negative value by a narrowing cast or a shift.
        retValue = retValue * 256 + value[i];
      }
      return retValue;
    }
  }
}
