using System;
using System.Globalization;
using System.Text;
using System.Xml;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Zoned decimal: one encoded character per digit, with the sign stored in the zone nibble of
    /// the final byte.
    /// </summary>
    internal class ZonedField : AdgField, IAdgFixedDecimalField
    {
        public ZonedField(int prec, int scale, AdgFieldLocator loc) : base(loc)
        { Precision = prec; Scale = scale; }

        public ZonedField(int prec, int scale, int oVal, int oStat) : this(prec, scale, new AdgFieldLocator(oVal, oStat)) { }

        public ZonedField(int prec, int scale, int oVal) : this(prec, scale, oVal, -1) { }

        public Int32 Precision { get; private set; }
        public Int32 Scale { get; private set; }

        // AdgField overrides
        public override Type NaturalCLRType { get { return typeof(Decimal); } }
        protected override object ZeroValue { get { return decimal.Zero; } }
        protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

        /// <summary>
        /// Special Zoned field length calculation algorithm which accounts for the fact that the sign
        /// is stored in the zone nibble of the final byte.  All digits but the last are encoded with
        /// the selected encoding, and the last digit shares one byte with the sign nibble.
        /// </summary>
        /// <param name="dl"></param>
        /// <returns>Zoned field length in bytes</returns>
        internal override Int32 GetByteLength(IDataLinkProps dl) { return dl.Translator.GetMaxEncodedByteCount(this.Precision - 1) + 1; }

        // AdgField overrides
        internal override String ToXmlString(byte[] aBytes, IDataLinkProps dl)
        {
            return XmlConvert.ToString(ToDecimal(aBytes, dl));
        }
        internal override void FromXmlString(string val, byte[] aBytes, IDataLinkProps dl)
        {
            FromDecimal(aBytes, XmlConvert.ToDecimal(val), dl);
        }
        internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type)
        {
            return Convert.ChangeType(ToDecimal(aBytes, dl), type, FormatProvider);
        }
        internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl)
        {
            Decimal dval = (Decimal)Convert.ChangeType(val, typeof(Decimal), FormatProvider);
            FromDecimal(aBytes, dval, dl);
        }
        //
        // The following to/from decimal methods maintain decimal precision/scale
        //  The resultant NET decimal actually has a clean sign nibble.  Which is kind of cool.
        //
        internal Decimal ToDecimal(byte[] aBytes, IDataLinkProps dl)
        {
            char[] numerics = new char[this.Precision];
            Int32 len = this.GetByteLength(dl) - 1; // Zoned field length not includeing sign nibble byte
            System.Text.Decoder dec = dl.Translator.Decoder;

            // The count is not used; only GetChars fills numerics.
            dec.GetCharCount(aBytes, Locator.DataOffset, len);
            // The first Precision-1 characters are decoded; the last digit is rebuilt from the
            // sign byte below.
            dec.GetChars(aBytes, Locator.DataOffset, len, numerics, 0);

            // Reset the last numeric with the character timmed of it's sign nibble
            byte signandlastnibble = aBytes[Locator.DataOffset + len];
            // The low nibble of the sign byte is the last digit; no check is made that it is 0 to
            // 9.
            numerics[this.Precision - 1] = (Char)(((char)(signandlastnibble & (byte)0x0F)) + '0');

            // The digits are parsed as an integer with no scale, and the sign and scale bits are
            // set afterwards. For example, digits 12345 with Scale 2 give 123.45.
            int[] newdec = decimal.GetBits(decimal.Parse(new string(numerics), NumberStyles.Integer, NumberFormatInfo.InvariantInfo));

            // Set the NET decimal sign to negative by manipulating 1 bit in the last integer array element
            if (dl.PeerZPRep.IsNegativeZone(signandlastnibble)) { newdec[3] |= Int32.MinValue; }
            // Set the Scale
            newdec[3] |= (this.Scale & 0xff) << 16;
            return new decimal(newdec);
        }

        internal void FromDecimal(byte[] aBytes, decimal d, IDataLinkProps dl)
        {
            NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;
            // "f"+Scale pads or rounds to exactly Scale fraction digits, e.g. 1.5 at Scale 3 gives
            // "1.500".
            Char[] numeric = d.ToString("f" + this.Scale.ToString(nfi), nfi).ToCharArray();

            int numchar = 0; bool negative = false;
            // A first character that is not a digit can only be '-', so it marks the value as
            // negative.
            if (!Char.IsDigit(numeric[0])) { numchar = 1; negative = true; }
            // Left justify
            while (numchar < numeric.Length && numeric[numchar] == '0') { numchar++; }
            // Count integral digits
            int periodpos = numchar;
            while (periodpos < numeric.Length && numeric[periodpos] != '.') { periodpos++; }
            int numintgrdigits = periodpos - numchar;

            // See if we've got enough room
            int numericpad = this.Precision - this.Scale - numintgrdigits;
            // Leading zeros were skipped, so only significant integer digits count against
            // Precision - Scale.
            if (numericpad < 0)
            {
                throw new OverflowException(
                    String.Format(MiscMessages.Culture, MiscMessages.ZonedField_ConversionOverflowFmt,
                                    d, this.Precision, this.Scale));
            }

            // Create a Right Aligned, properly scaled, zero padded char array
            char[] rightnumeric = new Char[this.Precision];
            int i;
            for (i = 0; i < numericpad; i++) { rightnumeric[i] = '0'; }

            // Move the Integral Digits
            for (int j = 0; j < numintgrdigits; j++) { rightnumeric[i++] = numeric[numchar++]; }
            // This steps past the '.'; if there is no '.', periodpos ends past the string and no
            // fraction is copied.
            periodpos++;
            // Move any decimal fractionals.  If not enough, we just use the default '0' set in the array creation.
            for (; i < this.Precision && periodpos < numeric.Length; i++, periodpos++) { rightnumeric[i] = numeric[periodpos]; }

            // Encode and store the entire field
            dl.Translator.Encoder.GetBytes(rightnumeric, 0, rightnumeric.Length - 1, aBytes, this.Locator.DataOffset, true);
            // Store the trailing sign nibble
            byte signnibble = negative ? (byte)dl.PeerZPRep.NegZone : (byte)dl.PeerZPRep.PosZone;
            Int32 len = this.GetByteLength(dl) - 1; // Zoned field length not includeing sign nibble byte
            // The last digit goes into the low nibble and the zone sign fills the high nibble.
            aBytes[this.Locator.DataOffset + len] = (Byte)((rightnumeric[rightnumeric.Length - 1] - '0') & 0x0F | signnibble);
        }
    }
}
