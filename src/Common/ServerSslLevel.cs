/*
 * SSL levels ordered from none, through best available, to TLS required.
 */
namespace CYRIVO.DataGate.Common
{
	public enum ServerSslLevel
	{
		Unavailable   = 0x00,
		BestAvailable = 0x01, // Default level
		Tls1xRequired = 0x02
	}
}
