/*
 * Maps a signed two-byte integer at the field's data offset, read and written in the connection's
 * byte order, to a decimal whose point sits Scale digits from the right.
 */
using System;

namespace CYRIVO.DataGate.DataLink
{
	class Bin2Field : BinaryField
	{
        public Bin2Field(int scale, AdgFieldLocator loc)
			: base(scale, loc)
		{
		}

		public Bin2Field(int scale, int oVal, int oStat) : this(scale, new AdgFieldLocator(oVal, oStat)) { }
		public Bin2Field(int scale, int oVal) : this(scale, oVal, -1) { }

		internal override int GetByteLength(IDataLinkProps dl) { return 2; }
		protected override int InternalPrecision  { get { return 4; } }

		internal override decimal ToDecimal(byte[] aBytes, IDataLinkProps dl)
		{
			int sVal = dl.ByteOrderer.GetShort(aBytes, Locator.DataOffset);
			// Magnitude and sign go in separately; raw -1234 with Scale 2 gives -12.34.
			return new decimal(Math.Abs(sVal), 0, 0, sVal < 0, (byte)Scale);
		}
		internal override void FromDecimal(byte[] aBytes, decimal d, IDataLinkProps dl)
		{
			short val = Convert.ToInt16(GetScaleCorrectedDecimal(d));
			dl.ByteOrderer.PutShort(val, aBytes, Locator.DataOffset);
		}
	}
}
