/*
 * Equal-key read modes sharing GenericReadMode's NextEQ and PreviousEQ byte values.
 */
namespace CYRIVO.DataGate.Common
{
	public enum ReadEqualMode : byte
	{
		NextEqual     = (byte)GenericReadMode.NextEQ,      // 0x11
		PreviousEqual = (byte)GenericReadMode.PreviousEQ   // 0x12
	}
}
