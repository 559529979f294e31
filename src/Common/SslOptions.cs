using System;

namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Options for the SSL connection on either client or server.
	/// </summary>
	[Flags]
	public enum SslOptions
	{
		/// <summary>
		/// Flags: options combine, for example Require | CASigned = 0x42.
		/// </summary>
		None  = 0x00000000,
		Request = 0x00000001,
		Require = 0x00000002,
		AuthName = 0x00000004,
		AuthDns = 0x00000008,
		AuthLocal = 0x00000010,
		AuthPrompt = 0x00000020,
		CASigned = 0x00000040,
		NoClearText = 0x00000080,
		AuthRevoked = 0x00000100
	}
}
