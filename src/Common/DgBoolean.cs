/*
 * Internal two-value boolean with False at zero and True at one.
 */
namespace CYRIVO.DataGate.Common
{
	enum DgBoolean
	{
		False = 0,
		True  = 1
	}
}
