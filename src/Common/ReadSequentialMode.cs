/*
 * Sequential read modes cast from GenericReadMode, so each converts back to it unchanged.
 */
namespace CYRIVO.DataGate.Common
{
	public enum ReadSequentialMode : byte
	{
		Current  = (byte)GenericReadMode.Current, // 0x03
		Next     = (byte)GenericReadMode.Next,	// 0x01
		Previous = (byte)GenericReadMode.Previous,// 0x02
		First    = (byte)GenericReadMode.First,   // 0x05
		Last     = (byte)GenericReadMode.Last     // 0x06
	}
}
