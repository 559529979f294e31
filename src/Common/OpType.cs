/*
 * Operand kinds numbered from one, so zero matches no named kind.
 */
namespace CYRIVO.DataGate.Common
{
	enum OpType: int
	{
		Character = 1,
		Number    = 2,
		Field     = 3,
		StarOperand = 4
	}
}
