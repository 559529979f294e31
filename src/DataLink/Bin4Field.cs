/*
 * Same scaled mapping as the two-byte field but over a signed four-byte integer, fetched and
 * stored through the byte orderer's GetLong and PutLong at the data offset.
 */
using System;

namespace CYRIVO.DataGate.DataLink
{
	class Bin4Field : BinaryField
	{
        public Bin4Field(int scale, AdgFieldLocator loc)
			: base(scale, loc)
		{
		}

		public Bin4Field(int scale, int oVal, int oStat) : this(scale, new AdgFieldLocator(oVal, oStat)) { }
		public Bin4Field(int scale, int oVal) : this(scale, oVal, -1) { }

		protected override int InternalPrecision  { get { return 9; } }
		internal override int GetByteLength(IDataLinkProps dl) { return 4; }

		internal override decimal ToDecimal(byte[] aBytes, IDataLinkProps dl)
		{
			int iVal = dl.ByteOrderer.GetLong(aBytes, Locator.DataOffset);
			bool isNegative = iVal < 0;
            return new decimal(Math.Abs(iVal), 0, 0, isNegative, (byte)Scale);
		}

		internal override void FromDecimal(byte[] aBytes, decimal d, IDataLinkProps dl)
		{
			// Convert.ToInt32 throws OverflowException when the corrected value falls outside the
			// int range, so nothing is written then.
			int val = Convert.ToInt32(GetScaleCorrectedDecimal(d));
			dl.ByteOrderer.PutLong(val, aBytes, Locator.DataOffset);
		}
	}
}
