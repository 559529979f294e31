/*
 * Internal print quality levels, ascending from Draft at one to High.
 */
namespace CYRIVO.DataGate.Common
{
	enum PrintQuality
	{
		Draft  = 1,
		Low    = 2,
		Medium = 3,
		High   = 4
	}
}
