/*
 * Evaluates a condition over an array of indicator characters, where an indicator is on when its
 * character is '1': terms joined by '&' must all hold, '|' separates alternative groups, and a
 * term may be negated.
 */
using System;
using System.ComponentModel;

namespace CYRIVO.DataGate.DataLink
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class IndicatorExpression
	{
		string expressionString;

		public IndicatorExpression(string expressionString)
		{
			this.expressionString = expressionString;
		}

		public bool Eval(char[] indicators)
        {
            if (expressionString == null)
                return true;

            // A null expression is true; otherwise the first '|' group whose non-empty terms all
            // hold returns true, so a group of only blanks, or an empty string, is also true.
            string[] orComponents = expressionString.Split('|');
            
            // make sure there's an expression string specified
            if (orComponents.Length == 0) // shouldn't ever happen, but let's be sure
                return true;

            foreach (string orComponent in orComponents)
            {
                bool matchesCurrentOrComponent = true;
                string[] andComponents = orComponent.Trim().Split('&');

                foreach (string c4EvalElement in andComponents)
                {
                    string ourC4EvalElement = c4EvalElement.Trim();
                    if (ourC4EvalElement.Length == 0)
                        continue;
                    string firstChar = ourC4EvalElement.Substring(0,1).ToUpper();
                    // A leading '!', 'n' or 'N' requires the indicator to be off.
                    bool shouldBeOff = (firstChar == "!" || firstChar == "N");

                    if (shouldBeOff)
                        ourC4EvalElement = ourC4EvalElement.Substring(1).Trim();

                    try
                    {
                        // conversion code
                        int eachConvertedInt = Convert.ToInt32(ourC4EvalElement);

                        // conversion code
                        bool isOn = indicators[eachConvertedInt] == '1';

						// The term fails when the wanted and actual states differ; e.g. "3&N5"
						// with indicators[3]='1' and indicators[5]='0' passes both terms.
						if (!(shouldBeOff ^ isOn))
						{
							matchesCurrentOrComponent = false;
							break;
						}
                    }
                    catch
                    {
                        /* an unparsable or out-of-range term never matches */
                        matchesCurrentOrComponent = false;
                        break;
                    }
                }
                if (matchesCurrentOrComponent)  // all components in this orComponent match
                    return true;
            }
            return false;
		}
	}
}
