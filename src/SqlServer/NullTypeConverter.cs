/*
 * A converter for values that already have the type the destination takes (DateTime for date and
 * datetime2 columns, TimeSpan for time columns): such values pass through unchanged, and only
 * text is parsed by the type's own converter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace CYRIVO.DataGate.SqlServer
{
    internal class NullTypeConverter : TypeConverter
    {
        private readonly Type m_type;

        public NullTypeConverter(Type type)
        {
            m_type = type;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == m_type || sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value != null && m_type.IsInstanceOfType(value))
                return value;
            return TypeDescriptor.GetConverter(m_type).ConvertFrom(context, culture ?? CultureInfo.InvariantCulture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value != null && destinationType.IsInstanceOfType(value))
                return value;
            return TypeDescriptor.GetConverter(m_type).ConvertTo(context, culture ?? CultureInfo.InvariantCulture, value, destinationType);
        }
    }
}
