/*
 * Carries a field's default value between the value attribute of its XML element and the stream,
 * as a short length followed by characters. The layout depends on the peer's version compared with
 * HostDefValPersistVersion. Older peers get a length counted in bytes of the link translator's
 * encoding, and newer peers get a character count. For Char fields, a hex literal such as X'C1' is
 * rewritten on the way out and rewritten back on the way in. A missing or empty value is written
 * as length zero, and Read creates no element for a zero-length or all-NUL value.
 */
using System;
using System.Collections;
using System.Text;
using CYRIVO.DataGate.Common;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    internal class DefaultValueNode : XmlElementConverter
    {
        /// <summary>
        /// Peers whose PeerVersion is below this value use the older byte-counted,
        /// translator-encoded layout in both Write and Read.
        /// </summary>
        private const int HostDefValPersistVersion = 100663296;

        private static CYRIVO.DataGate.Common.DefaultValueElement name = new CYRIVO.DataGate.Common.DefaultValueElement();
        private DataTypes fieldType;

        public DefaultValueNode(XmlNode container, DataTypes fieldType)
            : base(container, name)
        {
            this.fieldType = fieldType;
        }

        /// <summary>
        /// Recognizes a hex literal only for Char fields: more than two characters, an X in either
        /// case, then a quote, and a quote at the end. Example: X'C1' (length 5) matches with offs
        /// 0, X' (length 2) does not, and X'' (length 3) matches with no hex digits.
        /// </summary>
        private bool IsHexSpecForCharField(char[] aValChars, int offs, int len)
        {
            return (fieldType == DataTypes.Char &&
                    len > 2 &&
                    char.ToUpper(aValChars[offs]) == 'X' &&
                    aValChars[offs + 1] == '\'' &&
                    aValChars[offs + len - 1] == '\'');
        }

        /// <summary>
        /// Rewrites the hex digits of a Char-field literal in place. The digits are parsed to
        /// bytes, decoded to characters with dec and re-encoded with enc. Each re-encoded byte then
        /// replaces the digit pair at the same position as two uppercase hex digits. The array
        /// keeps its length and its X'...' frame, and values that are not hex literals are left
        /// untouched.
        /// </summary>
        private void NormalizeHexVal(char[] aValChars, int lVal, System.Text.Decoder dec, System.Text.Encoder enc)
        {
            if (IsHexSpecForCharField(aValChars, 0, lVal))
            {
                // There is one byte per two digits between X' and the closing quote. For X'C1C2',
                // lVal is 7, giving (7 - 3) / 2 = 2 bytes from the pairs at offsets 2 and 4. With
                // an odd digit count the last digit is left unparsed, and byte.Parse throws on a
                // pair that is not hex.
                byte[] realByteVal = new byte[(lVal - 3) / 2];

                for (int i = 0; i < realByteVal.Length; i++)
                {
                    string twoLetSpc = new string(aValChars, (i * 2) + 2, 2);
                    realByteVal[i] = byte.Parse(twoLetSpc, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                char[] realCharVal = new char[dec.GetCharCount(realByteVal, 0, realByteVal.Length)];
                dec.GetChars(realByteVal, 0, realByteVal.Length, realCharVal, 0);

                // Passing true flushes the encoder, so no encoder state carries over into the next
                // value.
                byte[] hostHexCharVal = new byte[enc.GetByteCount(realCharVal, 0, realCharVal.Length, true)];
                enc.GetBytes(realCharVal, 0, realCharVal.Length, hostHexCharVal, 0, true);
                for (int i = 0; i < realByteVal.Length; i++)
                {
                    char[] hostHex = hostHexCharVal[i].ToString("X2").ToCharArray();
                    aValChars[(i * 2) + 2] = hostHex[0];
                    aValChars[(i * 2) + 3] = hostHex[1];
                }
            }
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // A field without a default-value element still writes a zero length, so the reader
            // always finds a length at this point.
            if (Element == null)
            {
                dl.PutShort(0);
            }
            else
            {
                string val = GetAttribute("value");
                char[] aValChars = val.ToCharArray();
                if (aValChars.Length == 0)
                {
                    dl.PutShort(0);
                }
                else
                {
                    int lVal, lh;
                    // Read makes the same choice from PeerVersion, so both sides pick the same
                    // layout for a given peer.
                    if ((int)dl.PeerVersion < HostDefValPersistVersion)
                    {
                        lVal = aValChars.Length;

                        // count the bytes, shortening the value until it fits in 65535 bytes.
                        while ((lh = dl.Translator.Encoder.GetByteCount(aValChars, 0, lVal, true)) > 0xFFFF)
                            lVal--;

                        // The length sent to older peers is lh, the translator-encoded byte count
                        // of the first lVal characters, rather than a character count.
                        dl.PutShort(lh);
                        // Hex digits describing bytes in the platform default encoding become the
                        // digits of the same text in the translator's encoding before the
                        // characters are sent.
                        NormalizeHexVal(aValChars, lVal, System.Text.Encoding.Default.GetDecoder(), dl.Translator.Encoder);
                        dl.PutChars(aValChars, 0, lVal);
                    }
                    else
                    {
                        // Newer peers get a Char-field hex literal as the characters it stands
                        // for. The digit pairs are parsed, decoded with the platform default
                        // encoding, and wrapped in X' and a closing quote. Example: with an
                        // ASCII-compatible default encoding, X'41' becomes X'A'.
                        if (IsHexSpecForCharField(aValChars, 0, aValChars.Length))
                        {
                            byte[] realByteVal = new byte[(aValChars.Length - 3) / 2];

                            for (int i = 0; i < realByteVal.Length; i++)
                            {
                                string twoLetSpc = new string(aValChars, (i * 2) + 2, 2);
                                realByteVal[i] = byte.Parse(twoLetSpc, System.Globalization.NumberStyles.AllowHexSpecifier);
                            }
                            System.Text.Decoder decoder = System.Text.Encoding.Default.GetDecoder();
                            char[] realCharVal = new char[decoder.GetCharCount(realByteVal, 0, realByteVal.Length)];
                            decoder.GetChars(realByteVal, 0, realByteVal.Length, realCharVal, 0);

                            StringBuilder normalVal = new StringBuilder(realCharVal.Length + 3);
                            normalVal.Append("X'");
                            normalVal.Append(realCharVal);
                            normalVal.Append("'");
                            aValChars = normalVal.ToString().ToCharArray();
                        }

                        // assume there's not going to be a field larger than 65535 characters
                        lh = Math.Min(aValChars.Length, 0xFFFF);
                        // For newer peers the length is a character count capped at 0xFFFF, and
                        // only that many characters are sent.
                        dl.PutShort(lh);
                        dl.PutChars(aValChars, 0, lh);
                    }
                }
            }
        }

        public override void Read(DataLink dl)
        {
            // Both layouts share this framing: a short length, then that many characters read
            // through the link.
            int lVal = dl.GetShort();
            if (lVal > 0)
            {
                char[] aValChars = new char[lVal];
                dl.GetChars(aValChars, 0, lVal);

                //  get trailing NULs off
                for (; lVal > 0 && aValChars[lVal - 1] == 0; lVal--)
                {
                }

                // A value made only of NULs leaves lVal at zero, so no default-value element is
                // created.
                if (lVal > 0)
                {
                    // Shrinks the array to the trimmed length, because the hex handling below
                    // works on aValChars.Length.
                    if (lVal < aValChars.Length)
                    {
                        char[] temp = new char[lVal];
                        Array.Copy(aValChars, temp, lVal);
                        aValChars = temp;
                    }
                    if ((int)dl.PeerVersion < HostDefValPersistVersion)
                    {
                        // Reverses the older-peer write rewrite. Digit pairs are taken as bytes in
                        // the translator's encoding and rewritten as the platform default
                        // encoding's bytes for the same text.
                        NormalizeHexVal(aValChars, lVal, dl.Translator.Decoder, System.Text.Encoding.Default.GetEncoder());
                    }
                    else
                    {
                        // Newer peers send the literal's characters between X' and the closing
                        // quote. These are encoded with the platform default encoding, and each
                        // byte becomes two uppercase hex digits. Example: X'A' (length 4) encodes
                        // the one character at offset 2, giving X'41' with an ASCII-compatible
                        // default.
                        if (IsHexSpecForCharField(aValChars, 0, aValChars.Length))
                        {
                            System.Text.Encoder encoder = System.Text.Encoding.Default.GetEncoder();
                            byte[] realByteVal = new byte[encoder.GetByteCount(aValChars, 2, aValChars.Length - 3, true)];
                            encoder.GetBytes(aValChars, 2, aValChars.Length - 3, realByteVal, 0, true);

                            ArrayList byteList = new ArrayList(realByteVal.Length * 2);

                            foreach (byte b in realByteVal)
                            {
                                byteList.AddRange(b.ToString("X2").ToCharArray());
                            }

                            StringBuilder normalVal = new StringBuilder(byteList.Count + 3);
                            normalVal.Append("X'");
                            normalVal.Append(byteList.ToArray(typeof(char)) as char[]);
                            normalVal.Append("'");
                            aValChars = normalVal.ToString().ToCharArray();
                        }
                    }

                    // The element is created only after the value is known to be non-empty.
                    CreateElement();
                    SetAttribute("value", new string(aValChars));
                }
            }
        }
    }
}
