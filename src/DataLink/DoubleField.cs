using System;
using System.Globalization;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    internal class DoubleField : AdgField
    {
        public DoubleField(AdgFieldLocator loc) : base(loc)
        { }

        public DoubleField(int oVal, int oStat) : this(new AdgFieldLocator(oVal, oStat))
        { }

        public DoubleField(int oVal) : this(oVal, -1)
        { }

        // AdgField overrides

        public override Type NaturalCLRType { get { return typeof(double); } }

        protected override object ZeroValue { get { return 0.0d; } }

        protected override IFormatProvider FormatProvider { get { return CultureInfo.InvariantCulture.NumberFormat; } }

        internal override Int32 GetByteLength(IDataLinkProps dl) { return 8; }

        internal override String ToXmlString(byte[] aBytes, IDataLinkProps dl)
        {
            return XmlConvert.ToString(ToDouble(aBytes));
        }

        internal override void FromXmlString(string val, byte[] aBytes, IDataLinkProps dl)
        {
            FromDouble(aBytes, XmlConvert.ToDouble(val));
        }

        internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type)
        {
            return Convert.ChangeType(ToDouble(aBytes), type, FormatProvider);
        }

        internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl)
        {
            // Convert.ChangeType throws for a value that cannot become a double, before the buffer
            // is touched.
            FromDouble(aBytes, (double)Convert.ChangeType(val, typeof(double), FormatProvider));
        }

        // private methods

        public double ToDouble(byte[] aBytes)
        {
            return BitConverter.ToDouble(aBytes, Locator.DataOffset);
        }

        public void FromDouble(byte[] aBytes, double val)
        {
            // Writes exactly 8 bytes; the buffer must hold them past the data offset, or
            // Array.Copy throws.
            Array.Copy(BitConverter.GetBytes(val), 0, aBytes, Locator.DataOffset, 8);
        }
    }
}
