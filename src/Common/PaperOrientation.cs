/*
 * Public page orientation choice; values start at one, zero is unnamed.
 */
namespace CYRIVO.DataGate.Common
{
	public enum PaperOrientation
	{
		Portrait  = 1,
		Landscape = 2
	}
}
