/*
 * Copies text between a char array and two-byte code units at the field's data offset in the
 * connection's byte order; Length counts bytes, so Length/2 chars fit.
 */
using System;
using System.Text;

namespace CYRIVO.DataGate.DataLink
{
    class UnicodeField : CharField
    {
        public UnicodeField(int length, AdgFieldLocator loc)
            : base(length, loc) { }

        public UnicodeField(int length, int oData, int oStatus, int oVarlen)
            : this(length, new AdgFieldLocator(oData, oStatus, oVarlen)) { }

        internal override int GetByteLength(IDataLinkProps dl) { return Length; }
        internal override char[] ToChars(byte[] aBytes, IDataLinkProps dl)
        {
            int size = GetByteLength(dl);
            // The stored length caps the bytes read: Length 20 with stored length 7 yields 3
            // chars, dropping the odd byte.
            if (IsVarlen()) size = Math.Min(size, GetVarlen(aBytes, dl));
            char[] retVal = new char[size/2];
            for(int i=0; i<retVal.Length; ++i)
                retVal[i] = (char)dl.ByteOrderer.GetShort(aBytes, Locator.DataOffset  + (i*2));
            return retVal;
        }
        internal override void FromChars(byte[] aBytes, char[] val, IDataLinkProps dl)
        {
            int size = Math.Min(val.Length, Length/2);
            for (int i = 0; i < size; ++i)
            {
                dl.ByteOrderer.PutShort(val[i], aBytes, Locator.DataOffset + (i * 2));
            }
            // Variable-length fields store the byte count written; fixed ones pass the Length/2 -
            // size unused slots to PadBlanks.
            if (IsVarlen())
                SetVarlen(aBytes, (size * 2), dl);
            else
                PadBlanks(aBytes, Locator.DataOffset + (size * 2), Encoding.Unicode.GetEncoder(), Length/2 - size);
        }
    }
}
