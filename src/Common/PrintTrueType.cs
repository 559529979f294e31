/*
 * Three public TrueType print choices numbered one to three; zero unnamed.
 */
namespace CYRIVO.DataGate.Common
{
	public enum PrintTrueType
	{
		Bitmap   = 1, 
		Download = 2, 
		Subdev   = 3
	}
}
