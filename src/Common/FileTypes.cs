namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// List of the possible types for a DataGate File
	/// (returned from GetFileList() to define the type file to retrieve
	/// </summary>
	public enum FileTypes
	{
		/// <summary>
		/// No filter: every object passes, data areas included.
		/// </summary>
		None		   = -1,
		/// <summary>
		/// All is 0 and works as a filter value, not as a real file type.
		/// </summary>
		All		   = 0x00, 
		AllLogical	= 0x01,
		Join		   = 0x02,
		Physical	   = 0x03,
		Print		   = 0x04,
		SimpleLogical = 0x05,
		/// <summary>
		/// DataArea is not a database file kind but can still be requested from GetFileList.
		/// </summary>
		DataArea      = 0x06
	}
}
