/*
 * Reads and writes a 2-byte signed integer at the locator's data offset through the data link's
 * byte orderer, which sets the byte order. XML text and other values are converted to and from
 * Int16 with the invariant culture.
 */
using System;
using System.Globalization;

namespace CYRIVO.DataGate.DataLink
{
	internal class ShortField : AdgField
	{
		public ShortField( AdgFieldLocator loc ) : base( loc )
		{ }

		public ShortField( int oVal, int oStat ) : this( new AdgFieldLocator( oVal, oStat ) )
		{}

		public ShortField( int oVal ) : this( oVal, -1 )
		{}

		// AdgField overrides

		internal override Int32 GetByteLength( IDataLinkProps dl )
		{
			return 2;
		}

		public override Type NaturalCLRType { get { return typeof( Int16 ); } }

		protected override object ZeroValue { get { return (short) 0; } }

		protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

		internal override String ToXmlString( byte[] aBytes, IDataLinkProps dl )
		{
			return System.Xml.XmlConvert.ToString( ToShort( aBytes, dl ) );
		}

		internal override void FromXmlString( string val, byte[] aBytes, IDataLinkProps dl )
		{
			FromShort( aBytes, System.Xml.XmlConvert.ToInt16( val ), dl );
		}

		internal override object ToObject( byte[] aBytes, IDataLinkProps dl, Type type )
		{
			return Convert.ChangeType(ToShort(aBytes, dl), type, FormatProvider);
		}

        internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl)
		{
			// A value outside -32768 to 32767 makes Convert.ChangeType throw an OverflowException
			// before the buffer changes.
			Int16 n16 = (Int16) Convert.ChangeType( val, typeof( Int16 ), FormatProvider );
			FromShort( aBytes, n16, dl );
		}

		// private methods

		internal Int16 ToShort(byte[] aBytes, IDataLinkProps dl)
		{
			// The orderer's result is cast to Int16, so the field is read as a signed 16-bit
			// value.
			return (Int16)(dl.ByteOrderer.GetShort(aBytes, Locator.DataOffset));
		}

		internal void FromShort(byte[] aBytes, Int16 s, IDataLinkProps dl)
		{
			dl.ByteOrderer.PutShort(s, aBytes, Locator.DataOffset);
		}

	} // class ShortField
}
