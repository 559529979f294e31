/*
 * Internal duplex choice numbered one to three; zero has no name.
 */
namespace CYRIVO.DataGate.Common
{
	enum PrintDuplex
	{
		Simplex   = 1,
		Vertical  = 2,
		Horizontal= 3
	}
}
