/*
 * Converts between inches and LoMetric units (tenths of a millimetre, so 254 per inch).
 */
using System.Diagnostics.CodeAnalysis;

namespace CYRIVO.DataGate.Common {
    /// <summary>
    /// Inch and LoMetric conversion functions
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules",
        "SA1300:ElementMustBeginWithUpperCaseLetter",
        Justification = "Matches original Posted Metrics code.")]
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules",
        "SA1307:FieldNamesMustBeginWithUpperCaseLetter",
        Justification = "Matches original Posted Metrics code.")]
    internal class Laredo {
        private const int OneInch = 254;

        public static int InchesToLoMetric(double inches) {
            // The cast truncates toward zero: 1.5 inches gives 381, and 0.999 gives 253 (253.746
            // truncated).
            return (int) (inches * OneInch);
        }

        public static double LoMetricToInches(int loMetrics) {
            // Dividing as double keeps fractions: 127 gives 0.5.
            return loMetrics / (double) OneInch;
        }
    }
}
