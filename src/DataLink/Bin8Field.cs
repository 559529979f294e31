/*
 * Maps a signed eight-byte integer at the field's data offset to and from a decimal scaled by
 * Scale, using the connection's byte order through GetLongLong and PutLongLong.
 */
using System;

namespace CYRIVO.DataGate.DataLink
{
	class Bin8Field : BinaryField
	{
        public Bin8Field(int scale, AdgFieldLocator loc)
			: base(scale, loc)
		{
		}

		public Bin8Field(int scale, int oVal, int oStat) : this(scale, new AdgFieldLocator(oVal, oStat)) { }
		public Bin8Field(int scale, int oVal) : this(scale, oVal, -1) { }

		protected override int InternalPrecision  { get { return 18; } }
		internal override int GetByteLength(IDataLinkProps dl) { return 8; }

		internal override decimal ToDecimal(byte[] aBytes, IDataLinkProps dl)
		{
			long longVal;
			bool isNegative = false;
            longVal = dl.ByteOrderer.GetLongLong(aBytes, Locator.DataOffset);
            if (longVal < 0)
			{
				isNegative = true;
				longVal = Math.Abs(longVal);
			}
            // The magnitude is split into the decimal's low and middle 32-bit words: 5000000000
            // gives low 0x2A05F200 and mid 1, with the sign passed separately.
            return new decimal((int)longVal, (int)(longVal >> 32), 0, isNegative, (byte)Scale);
        }

        internal override void FromDecimal(byte[] aBytes, decimal d, IDataLinkProps dl)
		{
			long val = Convert.ToInt64(GetScaleCorrectedDecimal(d));
			dl.ByteOrderer.PutLongLong(val, aBytes, Locator.DataOffset);
		}
	}
}
