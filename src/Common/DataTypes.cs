/*
 * Numbers each platform field type with a distinct value, starting with NoType at zero.
 */
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// List of all possible platform provided types
	/// </summary>
	public enum DataTypes
	{
		NoType     = 0,  
		Char       = 1,  
		Packed     = 2,  
		Zoned      = 3,  
		Binary     = 4,  
		Float      = 5,  
		Integer    = 6,  
		Date       = 7,  
		Time       = 8,  
		Timestamp  = 9,  
		Hex        = 10, 
		Print      = 11, 
		DBCS       = 12, 
		Structured = 13, 
		DontCare   = 14,
		Boolean    = 15,
		Unicode    = 16,
		Byte       = 17,
		/// <summary>
		/// Equals one more than Byte, the highest real type value listed above.
		/// </summary>
		MaxType    = 18
	}
}
