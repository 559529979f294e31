/*
 * Stores a 4-byte float at the locator's data offset using BitConverter, so the bytes follow the
 * running machine's byte order instead of the data link's byte orderer used by the integer fields.
 * XML text and object conversions both go through ToFloat and FromFloat with the invariant
 * culture.
 */
using System;
using System.Globalization;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    internal class FloatField : AdgField
    {
        public FloatField(AdgFieldLocator loc) : base(loc)
        { }

        public FloatField(int oVal, int oStat) : this(new AdgFieldLocator(oVal, oStat))
        { }

        public FloatField(int oVal) : this(oVal, -1)
        { }

        // AdgField overrides

        public override Type NaturalCLRType { get { return typeof(float); } }

        protected override object ZeroValue { get { return 0f; } }

        protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

        internal override Int32 GetByteLength(IDataLinkProps dl) { return 4; }

        internal override String ToXmlString(byte[] aBytes, IDataLinkProps dl)
        {
            return XmlConvert.ToString(ToFloat(aBytes));
        }

        internal override void FromXmlString(string val, byte[] aBytes, IDataLinkProps dl)
        {
            FromFloat(aBytes, XmlConvert.ToSingle(val));
        }

        internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type)
        {
            return Convert.ChangeType(ToFloat(aBytes), type, FormatProvider);
        }

        internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl)
        {
            // Convert.ChangeType throws for a value that cannot become a float, before the buffer
            // is touched.
            FromFloat(aBytes, (Single) Convert.ChangeType(val, typeof(float), FormatProvider));
        }

        // private methods

        public Single ToFloat(byte[] aBytes)
        {
            return BitConverter.ToSingle(aBytes, Locator.DataOffset);
        }

        public void FromFloat(byte[] aBytes, float val)
        {
            // Writes exactly 4 bytes; the buffer must hold them past the data offset, or
            // Array.Copy throws.
            Array.Copy(BitConverter.GetBytes(val), 0, aBytes, Locator.DataOffset, 4);
        }
    }
}
