using System;
namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Flags indicating extended info on the DataGate Server capability flags
	/// (only valid with servers 680 or greater service pack level)
	/// </summary>
	[Flags]
	enum ServerFlagsEx
	{
		/// <summary>
		/// Only meaningful when the server reports extended flags.
		/// </summary>
		None = 0,
		SupportsMultiMember = 0x01
	}
}
