/*
 * Keyed read modes that take their byte values from GenericReadMode.
 */
namespace CYRIVO.DataGate.Common
{
	public enum ReadRandomMode : byte
	{
		Equal   = (byte)GenericReadMode.Equal,   // 0x0d
		Greater = (byte)GenericReadMode.Greater, // 0x0e
      GTEQ    = (byte)GenericReadMode.GTEQ
	}
}
