/*
 * Reads and writes a 4-byte signed integer at the locator's data offset through the data link's
 * byte orderer, which sets the byte order. XML and object values are converted to and from Int32
 * with the invariant culture.
 */
using System;
using System.Globalization;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	internal class IntField : AdgField
	{
		public IntField( AdgFieldLocator loc ) : base( loc )
		{ }

		public IntField( int oVal, int oStat ) : this( new AdgFieldLocator( oVal, oStat ) )
		{}

		public IntField( int oVal ) : this( oVal, -1 )
		{}

		// AdgField overrides

		public override Type NaturalCLRType { get { return typeof( Int32 ); } }

		protected override object ZeroValue { get { return 0; } }

		protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

		internal override Int32 GetByteLength( IDataLinkProps dl ) { return 4; }

		internal override String ToXmlString( byte[] aBytes, IDataLinkProps dl )
		{
			return XmlConvert.ToString( ToInt( aBytes, dl ) );
		}

		internal override void FromXmlString( string val, byte[] aBytes, IDataLinkProps dl )
		{
			FromInt( aBytes, XmlConvert.ToInt32( val ), dl );
		}

		internal override object ToObject( byte[] aBytes, IDataLinkProps dl, Type type )
		{
			// The stored Int32 is converted to the requested type, so a narrower target such as
			// Int16 throws for an out-of-range value.
			return Convert.ChangeType( ToInt( aBytes, dl ), type, FormatProvider );
		}

		internal override void FromObject( byte[] aBytes, object val, IDataLinkProps dl )
		{
			// A value outside the Int32 range, or one that cannot be converted, makes
			// Convert.ChangeType throw before any byte is written.
			Int32 n32 = (Int32) Convert.ChangeType( val, typeof( Int32 ), FormatProvider );
			FromInt( aBytes, n32, dl );
		}

		// private methods

		internal Int32 ToInt( byte[] aBytes, IDataLinkProps dl )
		{
			return dl.ByteOrderer.GetLong( aBytes, Locator.DataOffset ) ;
		}

		internal void FromInt( byte[] aBytes, Int32 i, IDataLinkProps dl )
		{
			dl.ByteOrderer.PutLong( i, aBytes, Locator.DataOffset );
		}
	}
}
