namespace CYRIVO.DataGate.Common
{
	public enum RangeFirst : byte
	{
		/// <summary>
		/// Values are ordered by rank, so comparisons between them depend on this numbering.
		/// </summary>
		Exclude 	= 0x00,						// Lowest rank
		Include	= 0x01,
		Top 		= 0x02						// Highest rank
	}
}
