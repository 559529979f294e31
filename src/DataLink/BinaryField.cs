/*
 * Base class for decimal fields whose byte encoding comes from a derived class. Every XML and
 * object conversion goes through the abstract ToDecimal and FromDecimal, so a subclass supplies
 * only that encoding and InternalPrecision, which Precision exposes. Values are formatted and
 * parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.Xml;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
	internal abstract class BinaryField : AdgField, IAdgFixedDecimalField
	{
        protected abstract Int32 InternalPrecision { get; }

		// Abstract operations we need from derived classes
		internal abstract Decimal ToDecimal( byte[] aBytes, IDataLinkProps dl );

		internal abstract void FromDecimal( byte[] aBytes, Decimal d, IDataLinkProps dl );

		// Constructor
		protected BinaryField( int scale, AdgFieldLocator loc ) : base( loc )
		{
            Scale = scale;
		}

		// AdgField overrides
		public override Type NaturalCLRType { get { return typeof( Decimal ); } }
		protected override object ZeroValue { get { return decimal.Zero; } }
		protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

		public Int32 Precision { get { return InternalPrecision; } }

		public Int32 Scale { get; private set; }

		internal override String ToXmlString( byte[] aBytes, IDataLinkProps dl )
		{
			return XmlConvert.ToString( ToDecimal( aBytes, dl ) );
		}

		internal override void FromXmlString( string val, byte[] aBytes, IDataLinkProps dl )
		{
			FromDecimal( aBytes, XmlConvert.ToDecimal( val ), dl );
		}

		internal override object ToObject( byte[] aBytes, IDataLinkProps dl, Type type )
		{
			return Convert.ChangeType( ToDecimal( aBytes, dl ), type, FormatProvider );
		}

		internal override void FromObject( byte[] aBytes, object val, IDataLinkProps dl )
		{
			Decimal dval = (decimal) Convert.ChangeType( val, typeof( decimal ), FormatProvider );
			FromDecimal( aBytes, dval, dl );
		}

		// protected method

		// Maintains Scale of the decimal
		protected decimal GetScaleCorrectedDecimal( decimal decnum )
		{
			// Returns the value as an unscaled integer with Scale implied decimal places. It
			// rounds to Scale, clears the scale bits while keeping the sign, then multiplies by
			// ten once for each missing place. For Scale 2, 1.5 has mantissa 15 and scale 1, so
			// the result is 150; -1.234 rounds to -1.23 and gives -123.
			decnum = Decimal.Round( decnum, Scale );
			int[] decimal_parts = decimal.GetBits( decnum );
			Int32 scaleDiff = Scale - ( ( decimal_parts[ 3 ] >> 16 ) & 0xFF );
			decimal_parts[ 3 ] &= ~( 0xFF << 16 );
			decimal retVal = new decimal( decimal_parts );
			for( ; scaleDiff > 0; scaleDiff-- )
			{
				retVal *= new decimal( 10 );
			}
			return retVal;
		}
	}
}
