using System;
using System.ComponentModel;
using System.Globalization;

namespace CYRIVO.DataGate.Common {
    /// <summary>
    /// Represent an RPG print specification indicator expression within DataGate runtime.
    /// </summary>
    /// <remarks>
    /// RPG IV print indicator expressions allow OR'ing indicators across lines and AND'ing indicators
    /// within the same line with a maximum of 3 lines and 3 indicators per line.
    /// This class has no external dependencies.
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class IndicatorExpression {
        private readonly string m_expressionString;

        public IndicatorExpression(string expressionString) {
            m_expressionString = expressionString;
        }

        /// <summary>
        /// Lines are separated by '|' and ORed; terms within a line are separated by '&amp;' and
        /// ANDed. "N" or "!" negates a term, so "1 &amp; N2 | 3" is true when switch 1 is on and 2
        /// off, or when 3 is on.
        /// </summary>
        public bool Eval(char[] indicators) {
            if (indicators == null) {
                throw new ArgumentNullException("indicators");
            }
            // With no expression the field always prints.
            if (string.IsNullOrWhiteSpace(m_expressionString)) {
                return true;
            }
            string[] orClauses = m_expressionString.Split('|');
            if (orClauses.Length == 0) {
                return true;
            }
            foreach (string orLine in orClauses) {
                var conditionIsTrue = true;
                var andClauses = orLine.Trim().Split('&');
                foreach (var rawIndText in andClauses) {
                    string indText = rawIndText.Trim();
                    // An empty term, such as from "1 &", is skipped.
                    if (indText.Length == 0) continue;
                    string identifier = indText.Substring(0, 1).ToUpperInvariant();
                    bool negate = "!".Equals(identifier, StringComparison.Ordinal) || "N".Equals(identifier, StringComparison.Ordinal);
                    if (negate) {
                        indText = indText.Substring(1).Trim();
                    }
                    try {
                        int index = Convert.ToInt32(indText, CultureInfo.InvariantCulture);
                        // Only '1' counts as on. An index past the array end throws
                        // IndexOutOfRangeException, which the filter below does not catch.
                        bool indValue = indicators[index] == '1';
                        // The term fails when negate and the switch state agree.
                        if (!(negate ^ indValue)) {
                            conditionIsTrue = false;
                            break;
                        }
                    } catch (Exception exception) when (exception is FormatException
                        || exception is OverflowException) {
                        // Just fall through to the value we already have.
                    }
                }
                if (conditionIsTrue) {
                    return true;
                }
            }
            return false;
        }
    }
}
