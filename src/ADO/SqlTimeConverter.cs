/*
 * Converts between the text of a DataGate time field and the TimeSpan of a SQL Server time
 * column. The text layout is the one of the field's DateTimeFormat.
 */
using System;
using System.ComponentModel;
using System.Globalization;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlTimeConverter : TypeConverter
    {
        private readonly DgDateTimeConverter m_timeConverter;

        public SqlTimeConverter(DateTimeFormat format)
        {
            m_timeConverter = DgDateTimeConverter.Create(DataTypes.Time, format);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(TimeSpan) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || destinationType == typeof(TimeSpan) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is TimeSpan)
                return value;
            if (value is string text)
                return ((DateTime)m_timeConverter.ConvertFrom(context, culture, text)).TimeOfDay;
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// A time column holds less than one day; anything outside that cannot be written as a
        /// time of day.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is TimeSpan time)
            {
                if (time < TimeSpan.Zero || time.Ticks >= TimeSpan.TicksPerDay)
                    throw new OverflowException(string.Format(MiscMessages.Culture, MiscMessages.SqlTimeConverter_TimeValueOverflow, time));
                if (destinationType == typeof(TimeSpan))
                    return time;
                if (destinationType == typeof(string))
                    return m_timeConverter.ConvertTo(context, culture, DateTime.MinValue + time, typeof(string));
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
