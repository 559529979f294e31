/*
 * Maps a text field in a record buffer to and from strings and char arrays, using the data link's
 * character translator for the byte encoding. Reads decode from the locator's data offset and
 * writes encode there. For a variable-length field the stored count limits what is read and is set
 * on write; otherwise a write pads the rest of the field with blanks. Length counts characters,
 * and the byte width is the translator's maximum encoded size for that many characters.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	internal class CharField : AdgField
	{
		private static readonly char[] s_aPadChars = "          ".ToCharArray();

		public CharField( int length, AdgFieldLocator loc ) : base( loc )
		{
			Length = length;
		}
		
		protected int Length { get; private set; }

		public CharField( int length, int oData, int oStatus, int oVarlen ) : this( length, new AdgFieldLocator( oData, oStatus, oVarlen ) )
		{}

		public CharField( int length, int oData ) : this( length, oData, -1 )
		{}

		public CharField( int length, int oData, int oStatus ) : this( length, oData, oStatus, -1 )
		{}

		// AdgField overrides
		public override Type NaturalCLRType { get { return typeof( String ); } }

		/// <summary>
		/// A string of Length blanks, using the same pad character that PadBlanks writes.
		/// </summary>
		protected override object ZeroValue { get { return new string( s_aPadChars[ 0 ], Length ); } }

		protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

		internal override Int32 GetByteLength( IDataLinkProps dl ) { return dl.Translator.GetMaxEncodedByteCount( Length ); }

		internal override String ToXmlString( byte[] aBytes, IDataLinkProps dl )
		{
			return XmlConvert.VerifyXmlChars( new string( ToChars( aBytes, dl ) ) );
		}

		internal override void FromXmlString( string val, byte[] aBytes, IDataLinkProps dl )
		{
			FromChars( aBytes, val.ToCharArray(), dl );
		}

		internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type)
		{
			Char[] aChar = ToChars(aBytes, dl);
			return (type.IsArray && type.GetElementType() == typeof(char)) ? (object)aChar
																: (object)Convert.ChangeType(new string(aChar), type, FormatProvider);
		}

		internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl)
		{
			Char[] aChar = val as Char[];
			if (aChar == null)
			{
				aChar = ((string)Convert.ChangeType(val, typeof(String), FormatProvider)).ToCharArray();
			}
			FromChars(aBytes, aChar, dl);
		}

		// private methods

		internal virtual char[] ToChars( byte[] aBytes, IDataLinkProps dl )
		{
			// The readable byte count is capped by the field width and by what remains in the
			// buffer past the data offset. For a variable-length field it is further capped by the
			// stored count, converted to the most bytes that count could take.
			int buflen = Math.Min( GetByteLength( dl ), aBytes.Length - Locator.DataOffset );
			CharTranslator translator = dl.Translator;

			if( IsVarlen() )
			{
				int dblByteLen = GetVarlen( aBytes, dl);
				dblByteLen = translator.GetMaxEncodedByteCount( dblByteLen );
				buflen = Math.Min( buflen, dblByteLen );
			}

			int charLength = translator.Decoder.GetCharCount( aBytes, Locator.DataOffset, buflen, true );

			// Drops trailing bytes one at a time until the decoded text fits in Length characters,
			// so bytes that decode to too many characters are cut back rather than overflowing the
			// result.
			while( buflen > 0 && charLength > Length )
			{
				buflen--;
				charLength = translator.Decoder.GetCharCount( aBytes, Locator.DataOffset, buflen, true );
			}

			if( buflen == 0 )
			{
				return new char[] {};
			}
			char[] retVal = new char[ charLength ];
			translator.Decoder.GetChars( aBytes, Locator.DataOffset, buflen, retVal, 0, true );
			return retVal;
		}

		internal virtual void FromChars( byte[] aBytes, char[] val, IDataLinkProps dl )
		{
			Encoder enc = dl.Translator.Encoder;
			int origCharLen = Math.Min( val.Length, Length );
			int offset = Locator.DataOffset;
			for( ; origCharLen > 0 && ( enc.GetByteCount( val, 0, origCharLen, true ) > GetByteLength( dl ) ) ; origCharLen-- ) {}
			if( IsVarlen() )
			{
				enc.GetBytes( val, 0, origCharLen, aBytes, offset, true );
				SetVarlen( aBytes, origCharLen, dl );
				return;
			}
			// The encoder is flushed here only when no padding follows; otherwise PadBlanks
			// flushes it with its final chunk.
			int cBytesReturned = enc.GetBytes( val, 0, origCharLen, aBytes, offset, origCharLen == Length );
			PadBlanks( aBytes, offset + cBytesReturned, enc, ( Length - origCharLen ) );
		}

		// Pads a remainder of blank characters past the specified offset
		internal void PadBlanks( byte[] aBytes, int offset, Encoder enc, Int32 cWS )
		{
			Int32 remainingSpaces = 0, cBytesReturned = 0;

			// There are potentially cWS remaining spaces to fill.
			// So just loop through filling the buffer with the minimum of either
			// the remaining spaces required or the total spaces in our padChars array
			while( remainingSpaces < cWS )
			{
				int blankPadLength = Math.Min( cWS - remainingSpaces, s_aPadChars.Length );
				int byteOffset = offset + cBytesReturned;
				bool flush = ( remainingSpaces + blankPadLength >= cWS );
				cBytesReturned += enc.GetBytes( s_aPadChars, 0, blankPadLength, aBytes, byteOffset, flush );
				remainingSpaces += blankPadLength;
			}
		}
	}
}
