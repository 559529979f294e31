/*
 * Serializes a field's default value to and from a DataLink stream as a short length followed by
 * characters. A missing element or an empty value is sent as length zero. For Char fields, a value
 * written as a hex literal such as X'4142' is re-encoded between two character sets, so the hex on
 * the wire can differ from the hex kept in Value. The peer's version picks the scheme. Older peers
 * get the hex digits rewritten in place, keeping the same length. Newer peers get the digits
 * replaced by the characters they decode to, and on read those characters are expanded back to
 * hex.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    class NetDefaultValueNode : Common.DefaultValueNode, Serializeable
    {
        /// <summary>
        /// Peers that report a version below this value get the older in-place hex rewrite for Char
        /// defaults.
        /// </summary>
        private const int HexDefaultPeerVersion = 0x06000000;

        //*******************
        //* .NET Ctor
        //*******************
        public NetDefaultValueNode(XmlNode container, Common.DataTypes fieldType)
            : base(container, fieldType) { }

        // checks if the value looks like 'X'41''
        protected bool IsHexSpecForCharField(char[] aValChars, int offs, int len)
        {
            // Needs more than two characters, so X'' alone (length 3) passes and yields zero
            // bytes. The case of the leading X does not matter.
            return FieldType == Common.DataTypes.Char && len > 2 && Char.ToUpperInvariant(aValChars[offs]) == 'X' && aValChars[offs + 1] == '\'' && aValChars[offs + len - 1] == '\'';
        }

        // converts '410f' to '410F'
        protected void NormalizeHexVal(char[] aValChars, int lVal, Decoder dec, Encoder enc)
        {
            // Decodes each hex pair between X' and the closing quote with dec, re-encodes the
            // characters with enc, and writes the resulting bytes back as uppercase hex over the
            // original digit positions.
            if (IsHexSpecForCharField(aValChars, 0, lVal))
            {
                // (lVal - 3) / 2 gives the number of digit pairs. For X'4142', lVal is 7 and two
                // bytes are parsed; an odd trailing digit is ignored.
                byte[] ucsBytes = new byte[(lVal - 3) / 2];
                for (int i = 0; i < ucsBytes.Length; i++)
                {
                    string hexDigits = new string(aValChars, i * 2 + 2, 2);
                    // byte.Parse throws FormatException if a pair is not valid hex.
                    ucsBytes[i] = byte.Parse(hexDigits, System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture.NumberFormat);
                }
                char[] ucsChars = new char[dec.GetCharCount(ucsBytes, 0, ucsBytes.Length)];
                dec.GetChars(ucsBytes, 0, ucsBytes.Length, ucsChars, 0);
                byte[] hostBytes = new byte[enc.GetByteCount(ucsChars, 0, ucsChars.Length, true)];
                enc.GetBytes(ucsChars, 0, ucsChars.Length, hostBytes, 0, true);
                // The array length never changes: only as many pairs as the shorter of the two
                // byte arrays are overwritten, and the rest of the digits stay as they were.
                for (int i = 0; i < Math.Min(ucsBytes.Length, hostBytes.Length); i++)
                {
                    char[] hexDigits = hostBytes[i].ToString("X2", CultureInfo.InvariantCulture).ToCharArray();
                    aValChars[i * 2 + 2] = hexDigits[0];
                    aValChars[i * 2 + 3] = hexDigits[1];
                }
            }
        }

        //*******************
        //*  Serailizable
        //*******************

        public void Write(DataLink dl)
        {
            // A missing element is written as length zero, the same as an empty value.
            if (Element == null)
                dl.PutShort(0);
            else
            {
                char[] dataValChars = Value.ToCharArray();

                var len = dataValChars.Length;
                if (len == 0)
                {
                    dl.PutShort(0);
                    return;
                }
                if ((int)dl.PeerVersion < HexDefaultPeerVersion)  // backward compatirbility
                {
                    int dataValBytesCount;
                    Encoder encoder = dl.Translator.Encoder;
                    // Drops characters from the end until the value, encoded with the link's
                    // translator, fits in 0xFFFF bytes.
                    while((dataValBytesCount = encoder.GetByteCount(dataValChars, 0, len, true)) > 0xFFFF)   // .Net requrements
                        len--;
                    dl.PutShort(dataValBytesCount);
                    // The hex rewrite happens after the length is measured and never changes the
                    // character count.
                    NormalizeHexVal(dataValChars, len, Encoding.Default.GetDecoder(), encoder);
                    dl.PutChars(dataValChars, 0, len);
                }
                else  // new better way
                {
                    // For newer peers the hex digits are replaced by their characters under
                    // Encoding.Default. With an ASCII-compatible default, X'4142' becomes X'AB'.
                    if (IsHexSpecForCharField(dataValChars, 0, dataValChars.Length))
                    {
                        byte[] ucsBytes = new byte[(dataValChars.Length - 3) / 2];
                        for (int i = 0; i < ucsBytes.Length; i++)
                        {
                            string hexDigits = new string(dataValChars, i * 2 + 2, 2);
                            ucsBytes[i] = byte.Parse(hexDigits, System.Globalization.NumberStyles.AllowHexSpecifier, NumberFormatInfo.InvariantInfo);
                        }

                        char[] ucsChars = new char[Encoding.Default.GetDecoder().GetCharCount(ucsBytes, 0, ucsBytes.Length)];
                        Encoding.Default.GetDecoder().GetChars(ucsBytes, 0, ucsBytes.Length, ucsChars, 0);
                        StringBuilder dataValSB = new StringBuilder(ucsChars.Length + 3);
                        dataValSB.Append("X'");
                        dataValSB.Append(ucsChars);
                        dataValSB.Append('\'');
                        dataValChars = dataValSB.ToString().ToCharArray();
                    }
                    // Values longer than ushort.MaxValue characters are cut to that length.
                    len = Math.Min(dataValChars.Length, ushort.MaxValue);   // .Net requrements
                    dl.PutShort(len);
                    dl.PutChars(dataValChars, 0, len);
                }
            }
        }
        public void Read(DataLink dl)
        {
            // A length of zero or less leaves Value unchanged.
            int lval = dl.GetShort();
            if (lval < 1)
                return;
            char[] valchars = new char[lval];
            dl.GetChars(valchars, 0, lval);
            // Strips trailing NUL characters; a value made only of NULs leaves Value unchanged.
            for (; lval > 0 && valchars[lval - 1] == '\0'; lval--) ; // trim trailing 0
            if (lval < 1)
                return;
            // The array is copied only when something was trimmed, so later checks that use
            // valchars.Length see the trimmed length.
            if (lval < valchars.Length)
            {
                char[] valchars1 = new char[lval];
                Array.Copy(valchars, valchars1, lval);
                valchars = valchars1;
            }
            // For older peers this is the reverse of Write: it decodes with the translator and
            // encodes with Encoding.Default, in place.
            if ((int)dl.PeerVersion < HexDefaultPeerVersion)  // backward compatirbility
                NormalizeHexVal(valchars, lval, dl.Translator.Decoder, Encoding.Default.GetEncoder());
            else    // new better way
                if (IsHexSpecForCharField(valchars, 0, valchars.Length))
                {
                    // The characters between X' and the closing quote (length minus 3 skips X and
                    // both quotes) are encoded with Encoding.Default. Each byte becomes two
                    // uppercase hex digits, undoing the newer Write step.
                    Encoder enc = Encoding.Default.GetEncoder();
                    byte[] hostBytes = new byte[enc.GetByteCount(valchars, 2, valchars.Length - 3, true)];
                    enc.GetBytes(valchars, 2, valchars.Length - 3, hostBytes, 0, true);
                    ArrayList hexDigitsAL = new ArrayList(hostBytes.Length * 2);
                    foreach (byte b in hostBytes)
                    {
                        char[] hexDigits = b.ToString("X2", System.Globalization.NumberFormatInfo.InvariantInfo).ToCharArray();
                        hexDigitsAL.AddRange(hexDigits);
                    }
                    StringBuilder valSB = new StringBuilder((hexDigitsAL.Count) + 3);
                    valSB.Append("X'");
                    valSB.Append(hexDigitsAL.ToArray(typeof(char)) as char[]);
                    valSB.Append('\'');
                    valchars = valSB.ToString().ToCharArray();
                }
            Value = new string(valchars);
        }
    }
}
