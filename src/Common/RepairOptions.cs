using System; 
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	///  Control structure for the Repair operation
	/// </summary>
	[Flags]
	public enum RepairOptions
	{
		/// <summary>
		/// Flags: for example Verbose | ForceRebuild = 0x5.
		/// </summary>
		None = 0,
		Verbose = 0x1, 
		KeepFile = 0x2, 
		ForceRebuild = 0x4
	}
}
