using System;
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// used to control what portions of the implementation file are included in the InspectFile output.
	/// </summary>
	[Flags]
	public enum InspectFileParts
	{
		/// <summary>
		/// Flags: Branch | Leaf | LeafKey = 7 selects every portion.
		/// </summary>
		Branch = 0x0001,
		Leaf   = 0x0002,
		LeafKey   = 0x0004
	}
}
