namespace CYRIVO.DataGate.Common
{
	public enum RangeLast : byte
	{
		Exclude 		= 0x00,					// Lowest rank
		Include		= 0x01,
		/// <summary>
		/// Bottom is 0x04 and SameAsFirst is 0x08, leaving 0x02 unused so these do not clash with
		/// RangeFirst.Top.
		/// </summary>
		Bottom		= 0x04,					// Highest rank
		SameAsFirst	= 0x08
	}
}
