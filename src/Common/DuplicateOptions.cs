using System;
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// list of possible choices when duplicating an object (Eg. FileInfo.Duplicate())
	/// </summary>
	[Flags]
	public enum DuplicateOptions : byte
	{
		/// <summary>
		/// Flags enum: Members | Data gives 3, so both can be duplicated in one call.
		/// </summary>
		None    = 0,
		Members = 1,
		Data    = 2
	}
}
