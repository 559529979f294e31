/*
 * Each class maps one record field, held as character data in a byte buffer, to a CLR value.
 * DbcsField only adds its double-byte format to the inherited character handling. JulianDateField
 * parses and writes a six-character year and day-of-year text itself. DateField, TimeField and
 * TimestampField instead hand the text to a DgDateTimeConverter chosen by data type and format. In
 * every date class, ToObject and FromObject go through DateTime with invariant-culture formatting,
 * while the inherited ToChars and FromChars read and write the raw text.
 */
using System;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
  /// <summary>
  /// Represent an SBCS, Graphic, Ucs2, or Utf16 character string.
  /// </summary>

  internal class DbcsField : CharField {

    ///<summary>Construct</summary>
    // ======================================================================
    public DbcsField(DbcsFormat dbcsFmt, int length, AdgFieldLocator loc)
      : base(length, loc) {
      DbcsFormat = dbcsFmt;
    }
    /// <summary>
    /// The offset overloads wrap their numbers in an AdgFieldLocator, passing -1 for a status or
    /// varying-length part the field does not have.
    /// </summary>
    public DbcsField(DbcsFormat dbcsFmt, int length, int oData, int oStatus, int oVarlen)
      : this(dbcsFmt, length, new AdgFieldLocator(oData, oStatus, oVarlen)) {
    }
    public DbcsField(DbcsFormat dbcsFmt, int length, int oData, int oStatus)
      : this(dbcsFmt, length, oData, oStatus, -1) {
    }
    public DbcsField(DbcsFormat dbcsFmt, int length, int oData)
      : this(dbcsFmt, length, oData, -1) {
    }
    public DbcsFormat DbcsFormat { get; private set; }
  }
  /// <summary>Represent a Julian Date class</summary>
  internal class JulianDateField : CharField, IAdgDateTimeField {
    /// <summary>
    /// The field is always six characters: two year digits, a separator and three day-of-year
    /// digits.
    /// </summary>
    public JulianDateField(AdgFieldLocator loc) : base(6, loc) {
    }
    public JulianDateField(int oVal, int oStat) : this(new AdgFieldLocator(oVal, oStat, -1)) { }
    public JulianDateField(int oVal) : this(oVal, -1) { }
    internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type) {
      return Convert.ChangeType(ToDateTime(aBytes, dl), type, FormatProvider);
    }
    internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl) {
      DateTime dt = (DateTime)Convert.ChangeType(val, typeof(DateTime), FormatProvider);
      FromDateTime(aBytes, dt, dl);
    }
    public override Type NaturalCLRType { get { return typeof(DateTime); } }
    protected override object ZeroValue { get { return DateTime.MinValue; } }
    protected override System.IFormatProvider FormatProvider {
      get {
        return System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
      }
    }
    public DateTimeFormat DateTimeFormat { get { return DateTimeFormat.JUL; } }
    /// <summary>
    /// Characters 0-1 are the year and 3-5 the day of year. The character at index 2 is skipped, so
    /// any separator is accepted. For "05/032" the year becomes 2005, and day 32 adds 31 days to
    /// that year's first day.
    /// </summary>
    internal DateTime ToDateTime(byte[] aBytes, IDataLinkProps dl) {
      char[] zVals = ToChars(aBytes, dl);
      int dayOfYear = Convert.ToInt32(new String(zVals, 3, 3), 10);
      int year = Convert.ToInt32(new String(zVals, 0, 2), 10);
      // Two-digit years above 39 fall in the 1900s and 39 or below in the 2000s, so 45 becomes
      // 1945 and 05 becomes 2005. Years outside 1940-2039 cannot round-trip.
      year = year > 39 ? year + 1900 : year + 2000;
      return new DateTime(year, 1, 1).AddDays(dayOfYear - 1);
    }
    internal void FromDateTime(byte[] aBytes, DateTime dt, IDataLinkProps dl) {
      int dayOfYear;
      int year;
      // DateTime.MaxValue and MinValue are written as the window's ends, 39/365 and 40/001. These
      // read back as day 365 of 2039 and day 1 of 1940, not as the original extreme values.
      if (dt == DateTime.MaxValue) {
        dayOfYear = 365;
        year = 39;
      }
      else if (dt == DateTime.MinValue) {
        dayOfYear = 1;
        year = 40;
      }
      else {
        dayOfYear = dt.DayOfYear;
        year = dt.Year % 100;
      }
      // D2 and D3 pad with zeros, so year 5 and day 32 give "05/032", matching the positions
      // ToDateTime reads.
      String pattern = year.ToString("D2", FormatProvider) + "/" + dayOfYear.ToString("D3", FormatProvider);
      FromChars(aBytes, pattern.ToCharArray(), dl);
    }
  }
  /// <summary>Base class for date, time and timestamp fields</summary>
  internal abstract class DTTSField : CharField, IAdgDateTimeField {
    /// <summary>
    /// Subclasses pass a converter made for their data type and format, plus the byte length that
    /// format needs. The converter alone decides the text layout.
    /// </summary>
    protected DTTSField(DgDateTimeConverter converter, DateTimeFormat subType, int len, AdgFieldLocator loc)
      : base(len, loc) {
      DateTimeFormat = subType;
      m_converter = converter;
    }
    internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type) {
      return Convert.ChangeType(ToDateTime(aBytes, dl), type, FormatProvider);
    }
    internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl) {
      DateTime dt = (DateTime)Convert.ChangeType(val, typeof(DateTime), FormatProvider);
      FromDateTime(aBytes, dt, dl);
    }
    public override Type NaturalCLRType { get { return typeof(DateTime); } }
    protected override object ZeroValue { get { return DateTime.MinValue; } }
    protected override System.IFormatProvider FormatProvider {
      get {
        return System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
      }
    }
    private readonly DgDateTimeConverter m_converter;
    public DateTimeFormat DateTimeFormat { get; private set; }
    /// <summary>
    /// The full field text goes to the converter, and its result is cast to DateTime.
    /// </summary>
    internal DateTime ToDateTime(byte[] aBytes, IDataLinkProps dl) {
      char[] zVals = ToChars(aBytes, dl);
      string txt = new String(zVals);
      return (DateTime)m_converter.ConvertFromString(txt);
    }
    internal void FromDateTime(byte[] aBytes, DateTime dt, IDataLinkProps dl) {
      string txt = m_converter.ConvertToString(dt);
      FromChars(aBytes, txt.ToCharArray(), dl);
    }
  }
  internal class DateField : DTTSField { // Represent a Date field class
    /// <summary>
    /// The byte length comes from the FieldType descriptor for the same format, so the buffer size
    /// and the converter's layout follow one format value.
    /// </summary>
    public static int GetByteLength(DateTimeFormat fmt) { return FieldType.NewDate(fmt).ByteLength; }
    public DateField(DateTimeFormat subType, AdgFieldLocator loc)
      : base(DgDateTimeConverter.Create(DataTypes.Date, subType), subType, GetByteLength(subType), loc) {
    }
    public DateField(int oVal, DateTimeFormat subType, int oStat)
      : this(subType, new AdgFieldLocator(oVal, oStat)) {
    }
    public DateField(int oVal, DateTimeFormat subType)
      : this(oVal, subType, -1) {
    }
  }
  internal class TimeField : DTTSField { // Represent a Time field class
    public static int GetByteLength(DateTimeFormat fmt) { return FieldType.NewTime(fmt).ByteLength; }
    public TimeField(DateTimeFormat subType, AdgFieldLocator loc)
      : base(DgDateTimeConverter.Create(DataTypes.Time, subType), subType, GetByteLength(subType), loc) {
    }
    public TimeField(int oVal, DateTimeFormat subType, int oStat)
      : this(subType, new AdgFieldLocator(oVal, oStat)) {
    }
    public TimeField(int oVal, DateTimeFormat subType)
      : this(oVal, subType, -1) {
    }
  }
  internal class TimestampField : DTTSField { // Represent a Timestamp field class
    public static int GetByteLength() { return FieldType.NewTimestamp().ByteLength; }
    /// <summary>
    /// Timestamps always use the ISO format, so no format argument is taken.
    /// </summary>
    public TimestampField(AdgFieldLocator loc)
      : base(DgDateTimeConverter.Create(DataTypes.Timestamp, DateTimeFormat.ISO), DateTimeFormat.ISO, GetByteLength(), loc) {
    }
    public TimestampField(int oVal, int oStat)
      : this(new AdgFieldLocator(oVal, oStat)) {
    }
    public TimestampField(int oVal)
      : this(oVal, -1) {
    }
  }
}
