namespace CYRIVO.DataGate.Common {
using System;
	/// <summary>As Fed from the Handshake</summary>
	[Flags]
	internal enum AdditionalServerFlags {
		/// <summary>NONE</summary>
		None = 0x0,
		/// <summary>Can Server Support Multi Member</summary>
		SupportsMultiMember = 0x1
	}
}
