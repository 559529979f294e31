/*
 * Error class codes, numbered consecutively from Unknown at zero to SSL at twenty-three, without
 * gaps.
 */
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Error Class enumeration
	/// </summary>
	public enum dgErrorClass
	{
		dgEC_Unknown     = 0,
		dgEC_Base	 	 = 1,
		dgEC_Catalog	 = 2,
		dgEC_Access  	 = 3,
		dgEC_Stream 	 = 4,
		dgEC_Compiler 	 = 5,
		dgEC_Repository  = 6,
		dgEC_Object		 = 7,
		dgEC_CallParm	 = 8,
		dgEC_Print		 = 9,
		dgEC_APPC		 = 10,
		dgEC_TCPIP		 = 11,
		dgEC_Supervisor	 = 12,
		dgEC_Command	 = 13,
		dgEC_License	 = 14,
		dgEC_System		 = 15,
		/// <summary>
		/// Codes sixteen through nineteen form a consecutive AS400-prefixed group, told apart only
		/// by their suffix.
		/// </summary>
		dgEC_AS400CPF    = 16,
		dgEC_AS400MCH    = 17,
		dgEC_AS400CPI    = 18,
		dgEC_AS400DG8    = 19,
		dgEC_CommitCtl   = 20,
		dgEC_SqlServer   = 21, 
		dgEC_ExitPoints  = 22,
		dgEC_SSL         = 23
	}
}
