/*
 * Converts the text of date, time and timestamp fields to DateTime and back. The constructor picks
 * one pattern from the data type and layout, and uses the ISO time or date pattern when the layout
 * gives an empty one. Both directions share one invariant-culture format info, whose Gregorian
 * calendar maps two-digit years, and both clamp values through the optional bounds. The JUL date
 * layout skips the pattern and is parsed and written by hand as year and day of year.
 */
using System;
using System.ComponentModel;
using System.Globalization;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.Runtime;

namespace CYRIVO.DataGate.Common
{
    /// <summary>
    /// Converts between DateTime and the text of a date, time or timestamp field in one of the
    /// DateTimeFormat layouts (e.g. ISO date "yyyy-MM-dd", EUR time "HH.mm.ss", timestamp
    /// "yyyy-MM-dd-HH.mm.ss.ffffff", JUL date "yy/ddd"). Two-digit years fall in 1940-2039.
    /// Values outside the optional max/min bounds are clamped to them.
    /// </summary>
    public sealed class DgDateTimeConverter : TypeConverter
    {
        private const string IsoDate = "yyyy-MM-dd";
        /// <summary>
        /// Shared by every instance. It is cloned because the invariant culture's format info is
        /// read-only. TwoDigitYearMax 2039 makes "39" read as 2039 and "40" as 1940.
        /// </summary>
        private static readonly DateTimeFormatInfo s_dtfi = CreateFormatInfo();

        private readonly DataTypes m_type;
        private readonly DateTimeFormat m_format;
        private readonly string m_pattern;
        private readonly DateTime? m_max;
        private readonly DateTime? m_min;

        private DgDateTimeConverter(DataTypes type, DateTimeFormat fmt, DateTime? max, DateTime? min)
        {
            m_type = type;
            m_format = fmt;
            m_max = max;
            m_min = min;
            switch (type)
            {
                case DataTypes.Time:
                    m_pattern = RecordAsBuffer.GetTimeFormatString(fmt);
                    break;
                case DataTypes.Timestamp:
                    m_pattern = RecordAsBuffer.GetTimestampFormatString();
                    break;
                case DataTypes.Date:
                    m_pattern = RecordAsBuffer.GetDateFormatString(fmt);
                    break;
                default:
                    // Only Date, Time and Timestamp have a pattern, so any other data type fails
                    // at construction.
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
            if (m_pattern.Length == 0)
                m_pattern = type == DataTypes.Time ? RecordAsBuffer.GetTimeFormatString(DateTimeFormat.ISO) : IsoDate;
        }

        public static DgDateTimeConverter Create(DataTypes type, DateTimeFormat fmt)
            => new DgDateTimeConverter(type, fmt, null, null);

        public static DgDateTimeConverter Create(DataTypes type, DateTimeFormat fmt, DateTime? max, DateTime? min)
            => new DgDateTimeConverter(type, fmt, max, min);

        private static DateTimeFormatInfo CreateFormatInfo()
        {
            var dtfi = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();
            dtfi.Calendar = new GregorianCalendar { TwoDigitYearMax = 2039 };
            return dtfi;
        }

        /// <summary>
        /// JUL applies to dates only; a Time field with the JUL format still uses the pattern from
        /// GetTimeFormatString.
        /// </summary>
        private bool IsJulian => m_type == DataTypes.Date && m_format == DateTimeFormat.JUL;

        private DateTime Clamp(DateTime dt)
        {
            // The max bound is checked first, so when min is above max a value above max comes
            // back as max.
            if (m_max.HasValue && dt > m_max.Value)
                return m_max.Value;
            if (m_min.HasValue && dt < m_min.Value)
                return m_min.Value;
            return dt;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string text))
                return base.ConvertFrom(context, culture, value);

            text = text.Trim();
            DateTime dt;
            if (IsJulian)
            {
                // "yy/ddd": any separator character is accepted at index 2.
                int year = s_dtfi.Calendar.ToFourDigitYear(int.Parse(text.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture));
                // Example: "24/060" gives 2024-01-01 plus 59 days, which is 2024-02-29. Day 000 or
                // a day past the year's length rolls into the next or previous year instead of
                // failing, and NumberStyles.None rejects signs and spaces.
                int dayOfYear = int.Parse(text.Substring(3, 3), NumberStyles.None, CultureInfo.InvariantCulture);
                dt = new DateTime(year, 1, 1).AddDays(dayOfYear - 1);
            }
            else
                dt = DateTime.ParseExact(text, m_pattern, s_dtfi, DateTimeStyles.NoCurrentDateDefault);
            // Parsed values are clamped too, so text outside the bounds reads back as the nearer
            // bound.
            return Clamp(dt);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string))
                return base.ConvertTo(context, culture, value, destinationType);
            // Null and any value that is not a DateTime throw here instead of going to the base
            // converter.
            if (!(value is DateTime))
                throw new ArgumentException(MiscMessages.DgDateTimeConverter_DttExpected, nameof(value));

            // An out-of-range value is written as the text of the bound it was clamped to.
            DateTime dt = Clamp((DateTime)value);
            if (IsJulian)
                return (dt.Year % 100).ToString("D2", CultureInfo.InvariantCulture) + "/" + dt.DayOfYear.ToString("D3", CultureInfo.InvariantCulture);
            return dt.ToString(m_pattern, s_dtfi);
        }
    }
}
