/*
 * Range modes reusing the First and Last byte codes of GenericReadMode.
 */
namespace CYRIVO.DataGate.Common
{
	public enum RangeMode : byte
	{
		First = (byte)GenericReadMode.First, // 0x05
		Last  = (byte)GenericReadMode.Last   // 0x06
	}
}
