using System;
using System.Globalization;
using System.Xml;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
	/// <summary>
	/// Packed decimal: two digits per byte, with the sign in the low nibble of the last byte.
	/// </summary>
	internal class PackedField : AdgField, IAdgFixedDecimalField
	{
        readonly int m_toNibRotor;
        readonly int m_fromNibRotor;
        readonly int m_cIntegrals;

		public PackedField( int prec, int scale, AdgFieldLocator loc ) : base( loc )
		{
            // A precision below 1 would leave no digit nibbles, so it is rejected; a scale greater
            // than precision is rejected as well.
            if (prec < 1) throw new ArgumentOutOfRangeException("prec");
            if (scale > prec) throw new ArgumentOutOfRangeException("scale");
            Precision = prec; Scale = scale;
            // With odd precision the digits plus the sign nibble fill whole bytes; with even
            // precision the first high nibble is an unused leading zero. The rotors pick which
            // nibble position holds a digit's high half.
            m_fromNibRotor = prec % 2;
            m_toNibRotor = (m_fromNibRotor == 0) ? 1 : 0;
            m_cIntegrals = prec - scale;
		}

		public PackedField( int prec, int scale, int oVal, int oStat ) : this( prec, scale, new AdgFieldLocator( oVal, oStat ) )
		{}

		public PackedField( int prec, int scale, int oVal ) : this( prec, scale, oVal, -1 )
		{}

        public Int32 Precision { get; private set; }
		public Int32 Scale { get; private set; }

		// AdgField overrides
		public override Type NaturalCLRType { get { return typeof( Decimal ); } }
		protected override object ZeroValue { get { return decimal.Zero; } }
		protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }
		/// <summary>
		/// Precision digits plus one sign nibble, rounded up: precision 5 gives 3 bytes, precision
		/// 6 gives 4.
		/// </summary>
		internal override Int32 GetByteLength( IDataLinkProps dl ) { return ( Precision / 2 ) + 1; }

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
			decimal dval = (decimal) Convert.ChangeType( val, typeof( decimal ), FormatProvider );
			FromDecimal( aBytes, dval, dl );
		}

		// private methods

		//
		// The following to/from decimal methods maintain decimal precision/scale
		//
		internal Decimal ToDecimal( byte[] aBytes, IDataLinkProps dl )
		{
			int signChar;
			char[] intgPart;

			int signCharPos = Locator.DataOffset + ( Precision / 2 );
			// Only the low nibble of the last byte is tested for the sign.
			if( dl.PeerZPRep.IsNegativePacked( (byte) ( aBytes[ signCharPos ] & 0x0f ) ) )
			{
				// The buffer holds the digits plus a '.', and one more slot for '-' when negative.
				intgPart = new Char[ Precision + 2 ];
				intgPart[ 0 ] = '-';
				signChar = 1;
			}
			else
			{
				intgPart = new Char[ Precision + 1 ];
				signChar = 0;
			}

			int i, j;
            // The digits are read in order, taking the high nibble and then the low nibble; j
            // moves forward only after a low nibble has been read.
            for (i = j = 0; i < m_cIntegrals; i++)
            {
                int text = (i % 2 == m_toNibRotor) ?
                            ((aBytes[Locator.DataOffset + j] & 0xff) >> 4) :
                            (aBytes[Locator.DataOffset + (j++)] & 0x0f);
                // A nibble above 9 is not a decimal digit and makes the field unreadable.
                if (text > 9) throw new FormatException(
                            string.Format(MiscMessages.Culture, MiscMessages.PackedField_InvalidDataFmt, (Locator.DataOffset + j)));
                intgPart[signChar + i] = (char)(text + '0');
            }

			// The '.' is always written, even when Scale is 0; "123." still parses.
			intgPart[ signChar + i ] = '.';
			// From here on, slot i+signChar is one to the right to leave room for the '.'.
			signChar++;

			for( int scaleIdx = 0; scaleIdx < Scale; scaleIdx++ )
			{
				int text = ( i % 2 == m_toNibRotor )
					? ( ( aBytes[ Locator.DataOffset+ j ] & 0xff ) >> 4 )
					: ( aBytes[ Locator.DataOffset + ( j++ ) ] & 0x0f );
				if( text > 9 ) throw new FormatException( String.Format( MiscMessages.Culture, MiscMessages.PackedField_InvalidDataFmt, Locator.DataOffset + j ) );
				intgPart[ signChar + i ] = (char)( text + '0' );
				i++;
			}

			return Decimal.Parse( new string( intgPart ), NumberFormatInfo.InvariantInfo );
        }

        internal void FromDecimal(byte[] aBytes, decimal decnum, IDataLinkProps dl)
        {
            Char[] numeric = new char[] {};
            int numeric_scale = 0;
            bool neg = false;
            if (decnum != 0)
            {
                // After rounding to Scale, the decimal's own scale is at most Scale; the sign and
                // scale bits are then cleared so the digit string has no '-' or '.'.
                decnum = System.Decimal.Round(decnum, this.Scale);
                int[] decimal_parts = decimal.GetBits(decnum);
                numeric_scale = (decimal_parts[3] >> 16) & 0xFF;
                neg = (decimal_parts[3] & 0x80000000) == 0x80000000;
                decimal_parts[3] &= 0x7F00FFFF;
                decimal decsclint = new decimal(decimal_parts);
                NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;
                numeric = decsclint.ToString("g", nfi).ToCharArray();
            }

            // #Elements required in the 'numeric' array
            int numeric_length = numeric.Length;

            // If the number we are trying to store has fewer than the required
            // scale number of decimal digits then we have to pad the numeric
            // array with enough zeros to reach scale.
            if (numeric_scale < this.Scale)
            {
                // For example, 1.5 at Scale 2 gives the digits "15" with scale 1, so one trailing
                // zero is counted: the length becomes 3.
                numeric_length = numeric_length + (this.Scale - numeric_scale);
            }

            // If the numeric_length exceeds the field precision, we've got a
            // conversion problem;
            if (numeric_length > this.Precision)
            {
                // When zero is written, numeric is empty; only Scale zeros are counted, so zero
                // never overflows.
                throw new OverflowException(
                            String.Format(MiscMessages.Culture, MiscMessages.PackedField_ConversionOverflowFmt,
                                            decnum, this.Precision, this.Scale));
            }

            // First thing we do is store our low order or high order byte
            byte currentbyte = 0;
            // Some places where we use numeric, we increment our counter and check
            // it for new valid values.  Sometimes we need to stop processing for that
            // field, but we can't exit our loop (looping through the entire field to make it zero).
            // So if indexNUMERIC exceeds the bounds of the array but is still within
            // the bounds of the field, we just used zero (padding to the left if required).
            int indexNumeric = 0;
            int indexField = 0;
            bool nibFlag = false;
            int i = 0;
            int initalfieldpadding = this.Precision - numeric_length;
            // indexField counts the real digits and indexNumeric counts the padding; together they
            // visit every one of the Precision digit slots.
            while (indexField + indexNumeric < this.Precision)
            {
                int num;
                if (indexNumeric < initalfieldpadding || indexField >= numeric.Length)
                {
                    // If we're still in the field padding, or we've exceeded our numeric string
                    // array, we just pad out the rest of the field data with zeros.
                    num = 0;
                    indexNumeric++;
                }
                else
                {
                    num = numeric[indexField++] - '0';
                    if (num > 9 || num < 0)
                    {
                        throw new FormatException(
                            String.Format(MiscMessages.Culture, MiscMessages.PackedField_InvalidTransFmt,
                                            decnum, new String(numeric)));
                    }
                }
                // Each digit is held as a high nibble or merged as a low nibble; which one depends
                // on the parity of the position, as set by m_fromNibRotor.
                if (((indexField + indexNumeric) % 2) == m_fromNibRotor)
                {
                    currentbyte = (byte)(num << 4);
                }
                else
                {
                    aBytes[i + Locator.DataOffset] = (byte)(currentbyte | (byte)num);
                    i++;
                }
            }
            // Processing is now done.  All that is left to do is store the
            // last nibble as negative or positive and finish up.
            byte signbyte = neg ? (byte)dl.PeerZPRep.NegPacked : (byte)dl.PeerZPRep.PosPacked;
            // The last digit was left in currentbyte's high nibble; the sign nibble completes that
            // final byte.
            aBytes[i + Locator.DataOffset] = (byte)(currentbyte | signbyte);
        }
	}
}
