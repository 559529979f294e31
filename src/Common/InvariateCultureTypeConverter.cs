using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;


namespace CYRIVO.DataGate.Common {
	/// <summary>
	/// Wraps a type converter so that conversions always use the invariant culture, overcoming the glitch
	/// where prop descriptors are not finding the invariate culture type converter on a platform where
	/// the OS language is in Japanese.
	/// </summary>
	public class InvariateCultureTypeConverter : TypeConverter {
		/// <summary>
		/// Every member delegates to the wrapped converter. Only the conversions replace the
		/// culture they are given with the invariant culture.
		/// </summary>
		public InvariateCultureTypeConverter( TypeConverter inner ) {
			m_inner = inner;
		}
		/// <summary>
		/// The culture argument is ignored, so parsing never depends on the OS language.
		/// </summary>
		public override object ConvertFrom( ITypeDescriptorContext context, CultureInfo culture, object value ) {
			return m_inner.ConvertFrom( context, CultureInfo.InvariantCulture, value );
		}
		public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType ) {
			return m_inner.CanConvertFrom( context, sourceType );
		}
		public override bool CanConvertTo( ITypeDescriptorContext context, Type destinationType ) {
			return m_inner.CanConvertTo( context, destinationType );
		}
		/// <summary>
		/// The culture argument is ignored, so text output is the same on every locale.
		/// </summary>
		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType ) {
			return m_inner.ConvertTo( context, CultureInfo.InvariantCulture, value, destinationType );
		}
		public override object CreateInstance( ITypeDescriptorContext context, IDictionary propertyValues ) {
			return m_inner.CreateInstance( context, propertyValues );
		}
		/// <summary>
		/// Equality and hash code follow the inner converter, so two wrappers of equal inner converters
		/// compare as equal.
		/// </summary>
		public override bool Equals( object obj ) {
			InvariateCultureTypeConverter other = obj as InvariateCultureTypeConverter;
			return other != null && m_inner.Equals( other.m_inner );
		}
		public override bool GetCreateInstanceSupported( ITypeDescriptorContext context ) {
			return m_inner.GetCreateInstanceSupported( context );
		}
		public override int GetHashCode() {
			return m_inner.GetHashCode();
		}
		public override PropertyDescriptorCollection GetProperties( ITypeDescriptorContext context, object value, Attribute[] attributes ) {
			return m_inner.GetProperties( context, value, attributes );
		}
		public override bool GetPropertiesSupported( ITypeDescriptorContext context ) {
			return m_inner.GetPropertiesSupported( context );
		}
		public override StandardValuesCollection GetStandardValues( ITypeDescriptorContext context ) {
			return m_inner.GetStandardValues( context );
		}
		public override bool GetStandardValuesExclusive( ITypeDescriptorContext context ) {
			return m_inner.GetStandardValuesExclusive( context );
		}
		public override bool GetStandardValuesSupported( ITypeDescriptorContext context ) {
			return m_inner.GetStandardValuesSupported( context );
		}
		public override bool IsValid( ITypeDescriptorContext context, object value ) {
			return m_inner.IsValid( context, value );
		}
		public override string ToString() {
			return m_inner.ToString();
		}
		private readonly TypeConverter m_inner;
	}

}
