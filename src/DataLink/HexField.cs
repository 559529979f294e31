/*
 * Treats a fixed number of raw bytes in the record buffer as a binary field, exposed as a byte
 * array or as a Base64 string. Writes copy at most m_length bytes. A variable-length field records
 * the copied count, while a fixed one is zero-filled to its full width.
 */
using System;
using System.Globalization;

namespace CYRIVO.DataGate.DataLink
{
	internal class HexField : AdgField
	{
        readonly int m_length;

		public HexField( int length, AdgFieldLocator loc ) : base( loc )
		{
            m_length = length;
		}

		public HexField( int length, int oData, int oStatus, int oVarlen ) : this( length, new AdgFieldLocator( oData, oStatus, oVarlen ) )
		{}

		public HexField( int length, int oData, int oStatus ) : this( length, oData, oStatus, -1 )
		{}

		public HexField( int length, int oData ) : this( length, oData, -1 )
		{}

		// AdgField overrides
		public override Type NaturalCLRType { get { return typeof( byte[] ); } }

		protected override object ZeroValue { get { return new byte[ m_length ]; } }

		protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

		internal override Int32 GetByteLength( IDataLinkProps dl ) { return m_length; }

		internal override String ToXmlString( byte[] aBytes, IDataLinkProps dl )
		{
			return ToString( aBytes );
		}

		internal override void FromXmlString( string val, byte[] aBytes, IDataLinkProps dl )
		{
			FromString( aBytes, val, dl );
		}

		internal override object ToObject( byte[] aBytes, IDataLinkProps dl, Type type )
		{
			if( type == typeof( byte[] ) )
			{
				return ToBytes( aBytes, dl );
			}
			return Convert.ChangeType( ToString( aBytes ), type, FormatProvider );
		}

		internal override void FromObject( byte[] aBytes, object val, IDataLinkProps dl )
		{
			if( val is byte[] )
			{
				byte[] hexBytes = val as byte[];
				FromBytes( aBytes, hexBytes, dl );
				return;
			}
			string hexStr = val as string;
			if( hexStr == null )
			{
				// Any other value is converted to its string form, which must then be valid
				// Base64, or FromBase64String throws a FormatException.
				hexStr = (string) Convert.ChangeType( val, typeof( string ), FormatProvider );
			}
			FromString( aBytes, hexStr, dl );
		}

		// private methods

		public string ToString( byte[] aBytes )
		{
			// Encodes all m_length bytes even for a variable-length field, whereas ToBytes stops
			// at the stored count.
			return Convert.ToBase64String( aBytes, Locator.DataOffset, m_length );
		}

		internal void FromString( byte[] aBytes, String hexStr, IDataLinkProps dl )
		{
			FromBytes( aBytes, Convert.FromBase64String( hexStr ), dl );
		}

		internal byte[] ToBytes( byte[] aBytes, IDataLinkProps dl )
		{
			int len = m_length;
			// Returns a fresh copy, shortened to the stored count for a variable-length field.
			if( IsVarlen() ) len = Math.Min( len, GetVarlen( aBytes, dl ) );
			byte[] retVal = new byte[ len ];
			Array.Copy( aBytes, Locator.DataOffset, retVal, 0, len );
			return retVal;
		}

		internal void FromBytes(byte[] aBytes, byte[] hexBytes, IDataLinkProps dl)
		{
			int copylen = Math.Min(hexBytes.Length, m_length);
			Array.Copy(hexBytes, 0, aBytes, Locator.DataOffset, copylen);
			if(IsVarlen()) { SetVarlen( aBytes, copylen, dl); return; }
			// For an 8-byte field given 5 bytes, 3 zeros are written after the copied data. Input
			// longer than the field gives a negative count, and PadZeroes then writes nothing.
			PadZeroes(aBytes, (Locator.DataOffset + copylen), (m_length - hexBytes.Length));
		}

		// Helpers

		// Writes the specified number of zero bytes starting at the offset
		private static void PadZeroes( byte[] aBytes, int offset, int cZeroes )
		{
			for( int i = 0; i < cZeroes; i++ )
			{
				aBytes[ i + offset ] = 0;
			}
		}
	}
}
