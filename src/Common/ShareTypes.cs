namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Shared mode of .        
	/// </summary>
	public enum ShareTypes
	{
		/// <summary>
		/// Members after Exclusive count up from 0 to 4 in declaration order.
		/// </summary>
		Exclusive = 0x00,		// Exclusive access - no locking necessary
		ExclusiveRead,		   // Any one can read W/ or W/o update, no one can write
		ShareUpdate,		   // Everybody can read W/ or W/ update; and write
		ShareNoUpdate,		   // Everybody can read W/ but not W/ update; and write if W/ update
		ShareRead,		      // Everybody can read; can not read W/ or W/ update, no one can write
		/// <summary>
		/// cShareTypes is the count of real share types, 5, so new types go before it.
		/// </summary>
		cShareTypes,
		/// <summary>
		/// File is 100, well outside the counted range, so it is not a database share type.
		/// </summary>
		File = 100			   // Used by CreateFile RunApplet - not an actual db share type
	}
}
