/*
 * Byte-sized wait choices; Default is zero, Indefinite is three.
 */
namespace CYRIVO.DataGate.Common
{
	public enum WaitOptions : byte
	{
		Default    = 0x00,		
		Immediate  = 0x01,		
		Definite   = 0x02,		
		Indefinite = 0x03		// Forever
	}
}
