/*
 * Translates between DateTimeFormat enum values and the lowercase attribute strings for the format
 * attribute, using two static hashtables that hold the same nine pairs in opposite directions; the
 * element class itself only passes its constructor arguments to the base class.
 */
using System;
using System.Collections;

namespace CYRIVO.DataGate.Common
{
  /// <summary>
  /// Element class for port fields: DTA, DTN
  /// </summary>
  internal class DateTimeTimestampElement : FormatFieldTypeElement
  {
    public const String            FmtAtt     = "dateTimeFormat";

    public    const String            FmtAttISO  = "iso";
    public    const String            FmtAttUSA  = "usa";
    public    const String            FmtAttEUR  = "eur";
    public    const String            FmtAttJIS  = "jis";
    public    const String            FmtAttYMD  = "ymd";
    public    const String            FmtAttMDY  = "mdy";
    public    const String            FmtAttDMY  = "dmy";
    public    const String            FmtAttJUL  = "jul";
    public    const String            FmtAttHMS  = "hms";

    public    const String            FmtAttDefault = FmtAttISO;    // ISO

    #region Static Members

    /// <summary>
    /// Enum-to-string direction; any entry added here needs its reverse in s_attValToDtfSub, or
    /// round trips between the two lookups break.
    /// </summary>
    private static readonly Hashtable s_dtfSubToAttVal = new Hashtable(9)
    { { DateTimeFormat.ISO, FmtAttISO },
      { DateTimeFormat.USA, FmtAttUSA },
      { DateTimeFormat.EUR, FmtAttEUR },
      { DateTimeFormat.JIS, FmtAttJIS },
      { DateTimeFormat.YMD, FmtAttYMD },
      { DateTimeFormat.MDY, FmtAttMDY },
      { DateTimeFormat.DMY, FmtAttDMY },
      { DateTimeFormat.JUL, FmtAttJUL },
      { DateTimeFormat.HMS, FmtAttHMS } };

    private static readonly Hashtable s_attValToDtfSub = new Hashtable(9)
    { { FmtAttISO, DateTimeFormat.ISO },
      { FmtAttUSA, DateTimeFormat.USA },
      { FmtAttEUR, DateTimeFormat.EUR },
      { FmtAttJIS, DateTimeFormat.JIS },
      { FmtAttYMD, DateTimeFormat.YMD },
      { FmtAttMDY, DateTimeFormat.MDY },
      { FmtAttDMY, DateTimeFormat.DMY },
      { FmtAttJUL, DateTimeFormat.JUL },
      { FmtAttHMS, DateTimeFormat.HMS } };

    #endregion Statics

    #region Constructor

    protected DateTimeTimestampElement(String dt, String element)
      : base(dt, element)
    {
    }

    #endregion Constructor

    public static String GetFormatString(DateTimeFormat fmt)
    {
      // A format with no entry gives null rather than an exception, since the lookup returns null
      // and the as cast passes it through.
      return s_dtfSubToAttVal[fmt] as String;
    }

    public static DateTimeFormat GetFormatEnum(String fmt)
    {
      // Keys match case-sensitively, so "jul" gives DateTimeFormat.JUL but "JUL" finds nothing;
      // unboxing that missing result throws, and a null argument throws from the lookup itself.
      return (DateTimeFormat) s_attValToDtfSub[fmt];
    }
  }
}
