namespace CYRIVO.DataGate.Common
{
	// constants for internal use only
	enum SslRenegotiation
	{
		/// <summary>
		/// Internal renegotiation choices.
		/// </summary>
		None                = 0,		// No renegotiation
		Full                = 1,		// Full renegotiation above SSL layer
		RevertToClearText   = 2		   // Full renegotiation that includes a rekey
										         // operation. Will use the cleartext security layer
	}
}
