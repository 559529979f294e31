/*
 * Transaction levels ascending from Low at one to Serial at four.
 */
namespace CYRIVO.DataGate.Common
{
	public enum TransactionLevel
	{
		Low      = 1,
		Medium   = 2,
		High     = 3,
		Serial   = 4
	}
}
