/*
 * Internal server SSL bit flags; the low nine bits line up with SslOptions.
 */
using System;

namespace CYRIVO.DataGate.Common
{
	[Flags]
	enum SslServerOptions : int
	{
		None = 0x00000000,
		RequestCertificate = 0x00000001,
		RequireCertificate = 0x00000002,
		EnableClientAuthName = 0x00000004,
		EnableClientAuthDns = 0x00000008,
		EnableClientAuthLocal = 0x00000010,
		AuthPrompt = 0x00000020,
		AuthCASigned = 0x00000040,
		NoClearText = 0x00000080,
		CheckCertificateRevocation = 0x00000100,
		/// <summary>
		/// Sits well above the others, so it never overlaps an SslOptions bit.
		/// </summary>
		Debug = 0x00010000
	}
}
