/*
 * Converts between inches and tenths of a millimetre, at 254 units per inch; 1.5 inches gives 381.
 */
using System.Drawing.Printing;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
	class Laredo
	{
		private const int oneInch = 254;

		public static int InchesToLoMetric(double inches)
		{
			return (int)(inches * oneInch);
		}

		public static double LoMetricToInches(int loMetrics)
		{
			return (double)loMetrics / oneInch;
		}
	}
}
