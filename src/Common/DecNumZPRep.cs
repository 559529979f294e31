/*
 * The sign representation of zoned and packed numbers on a peer, from the code the peer sends
 * (FormatDef.ZPRep values: 0x2880CD37 ASCII, 0x2800FDFD AS400). The low byte holds the zone
 * nibbles (high nibble positive, low nibble negative), the next byte the packed sign nibbles in
 * the same order. Zone values are returned in the high nibble, ready to OR onto the last digit;
 * packed values in the low nibble. Value gives back the code as received.
 */
namespace CYRIVO.DataGate.Common
{
	internal sealed class DecNumZPRep
	{
		private const byte AltNegPacked = 0x0B;

		private static readonly DecNumZPRep s_default = new DecNumZPRep(DecimalConverterUtil.ZPRepDefaultCode);

		public DecNumZPRep(int code)
		{
			Value = code;
			PosZone = (byte)(code & 0xF0);
			NegZone = (byte)((code & 0x0F) << 4);
			PosPacked = (byte)((code >> 12) & 0x0F);
			NegPacked = (byte)((code >> 8) & 0x0F);
		}

		/// <summary>
		/// The ASCII representation (DecimalConverterUtil.ZPRepDefaultCode).
		/// </summary>
		public static DecNumZPRep Default { get { return s_default; } }

		/// <summary>
		/// The code as sent by the peer.
		/// </summary>
		public int Value { get; }

		/// <summary>
		/// Zone of a positive number's last digit, in the high nibble.
		/// </summary>
		public byte PosZone { get; }

		/// <summary>
		/// Zone of a negative number's last digit, in the high nibble.
		/// </summary>
		public byte NegZone { get; }

		/// <summary>
		/// Sign nibble of a positive packed number, in the low nibble.
		/// </summary>
		public byte PosPacked { get; }

		/// <summary>
		/// Sign nibble of a negative packed number, in the low nibble.
		/// </summary>
		public byte NegPacked { get; }

		/// <summary>
		/// True when the zone of the last zoned byte (digit in the low nibble) marks a negative number.
		/// </summary>
		public bool IsNegativeZone(byte lastZonedByte)
		{
			return (lastZonedByte & 0xF0) == NegZone;
		}

		/// <summary>
		/// True when a packed sign nibble marks a negative number.
		/// </summary>
		public bool IsNegativePacked(byte signNibble)
		{
			int nibble = signNibble & 0x0F;
			return nibble == NegPacked || nibble == AltNegPacked;
		}
	}
}
