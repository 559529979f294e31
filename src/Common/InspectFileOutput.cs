/*
 * Four distinct output choices, None at zero, then Ascii, Ebcdic and Hex.
 */
namespace CYRIVO.DataGate.Common
{
	public enum InspectFileOutput
	{
		None  = 0,
		Ascii = 1,
		Ebcdic = 2,
		Hex    = 3
	}
}
