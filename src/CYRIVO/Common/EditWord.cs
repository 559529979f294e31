using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.Common
{
    /// <summary>
    /// Edit words are templates where blanks take digits. '0' ends zero suppression, '*' asks for
    /// asterisk fill, '$' is a floating currency symbol, '&amp;' prints as a blank, and '-' or CR
    /// are printed only for negative values.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
     Justification = "Reviewed. As we need to retain the same code, we need this warning.")]
    public static class EditWord
    {
        /// <summary>
        /// Float $ negative char (ÿ).
        /// </summary>
        private const char FLOATING_NEGATIVE_CHAR = 'ÿ';

        /// <summary>
        /// Edit code end zero suppress (þ).
        /// </summary>
        private const char EDITCODE_END_ZERO_SUPPRESS = 'þ';

        /// <summary>
        /// Forced decimal point (ý).
        /// </summary>
        private const char FORCED_DECIMAL_POINT = 'ý';

        /// <summary>
        /// Applies an edit word to a numeric value.
        /// </summary>
        /// <param name="numeric">The numeric value.</param>
        /// <param name="decimals">The number of decimal places.</param>
        /// <param name="length">The length of the numeric value and decimal point.</param>
        /// <param name="editwordString">The edit word to be applied to the numeric value.</param>
        /// <returns>A string containing the formatted numeric value.</returns>
        public static string Apply(decimal numeric, int decimals, int length, string editwordString)
        {
            NumberFormatInfo numberFormatInfo = NumberFormatInfo.CurrentInfo;
            String decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
            String currencySymbol = numberFormatInfo.CurrencySymbol;
            String thousandsSeparator = numberFormatInfo.NumberGroupSeparator;

            // Special handling of numbers whose culture has a different definition of decimal point, parsing error happens.
            // so changed to Culture Invariant.
            string valueString = (numeric + new decimal(0, 0, 0, false, (byte)decimals)).ToString(CultureInfo.InvariantCulture);
            string[] valueSplit = valueString.Split(new char[] { '.' });

            // If number of decimal positions does not match truncate to desired decimals.
            if (valueSplit.Length == 2 && valueSplit[1].Length > decimals)
            {
                // Extra decimals are cut off, not rounded: 1.239 with decimals 2 becomes 1.23.
                valueSplit[1] = valueSplit[1].Substring(0, decimals);
                valueString = valueSplit[0] + "." + valueSplit[1];
            }
            bool isNegative;
            // This leaves only the significant digits, with no sign or point. For "-0012.30" it
            // gives "1230" with isNegative set.
            CleanNumericValue(ref valueString, out isNegative);

            if (valueString.Length > length)
            {
                // Only the rightmost length digits are kept; the high-order digits that overflow
                // are dropped. For "123456" with length 4 it becomes "3456".
                valueString = valueString.Substring(valueString.Length - length, length);
            }

            if (isNegative)
            {
                valueString = "-" + valueString;
            }

            return ApplyEditWord(editwordString, valueString, decimalSeparator[0],
                                    thousandsSeparator[0], currencySymbol[0], false, false);
        }

        /// <summary>Applies an edit word to a numeric value.</summary>
        /// <param name="editwordString">The edit word to apply.</param>
        /// <param name="numeric">The numeric value to apply the edit word to.</param>
        /// <returns>A string containing the result of applying the edit word to the numeric passed.</returns>
        [Obsolete("Use new overloaded method with decimal and length parameters similar to EditCode.Apply")]
        public static string Apply(decimal numeric, string editwordString)
        {
            NumberFormatInfo numberFormatInfo = NumberFormatInfo.CurrentInfo;
            String decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
            String currencySymbol = numberFormatInfo.CurrencySymbol;
            String thousandsSeparator = numberFormatInfo.NumberGroupSeparator;

            // This overload formats with the current culture and doesn't cut off decimals; all
            // digits go on to the template.
            return ApplyEditWord(editwordString, numeric.ToString(numberFormatInfo),
                                    decimalSeparator[0], thousandsSeparator[0],
                                    currencySymbol[0], false,
                                    false);
        }

        /// <summary>
        /// Apply edit word and returns the edit word string.
        /// </summary>
        /// <param name="editwordString">The edit word.</param>
        /// <param name="valueString"> The value to apply the edit words on.</param>
        /// <param name="decimalPoint"> The decimal separator.</param>
        /// <param name="thousandSeparator">The numbers separator.</param>
        /// <param name="currencySymbol">The currency symbol.</param>
        /// <param name="printCurrencySymbol">Prints the currency symbol.</param>
        /// <param name="isFloatCurrencySymbol">Currency symbol is float or not.</param>
        /// <returns>The edit word string.</returns>
        public static string ApplyEditWord(string editwordString, string valueString,
                    char decimalPoint, char thousandSeparator,
                    char currencySymbol, bool printCurrencySymbol,
                    bool isFloatCurrencySymbol)
        {
            if (editwordString == null)
                throw new ArgumentNullException("editwordString");
            StringBuilder editword = new StringBuilder(editwordString);

            bool isNegative;
            CleanNumericValue(ref valueString, out isNegative);

            // If using floating dollar sign ($), then must determine
            // if it appears to the left of a decimal or '0' or '3' or '2' character.
            int floatingEnd = editwordString.LastIndexOf(" ", StringComparison.CurrentCulture);
            int floatingEnd2 = editwordString.IndexOf('0');
            int floatingEndMax = Math.Max(floatingEnd, floatingEnd2);

            // This is where zero suppression ends, meaning the first '0' of the template. It is
            // only used if it lies within the body edge.
            int lastReplacementChar = IsPosFound(floatingEndMax) ? FindCharInBody(editwordString, '0', floatingEndMax) : editwordString.IndexOf('0');
            if (!IsPosFound(lastReplacementChar))
            {
                // If there is no '0', the edit-code marker for the end of zero suppression is used
                // in its place. It is turned into a blank digit slot, and the stop point moves one
                // position left.
                int floatingEnd3 = editwordString.IndexOf(EDITCODE_END_ZERO_SUPPRESS);
                floatingEndMax = Math.Max(floatingEndMax, floatingEnd3);

                lastReplacementChar = IsPosFound(floatingEndMax) ? FindCharInBody(editwordString, EDITCODE_END_ZERO_SUPPRESS, floatingEndMax) : editwordString.IndexOf(EDITCODE_END_ZERO_SUPPRESS);
                if (!IsPosFound(lastReplacementChar) && IsPosFound(floatingEnd3))
                {
                    lastReplacementChar = floatingEnd3;
                }
                if (IsPosFound(lastReplacementChar))
                {
                    editword[lastReplacementChar] = ' ';
                    if (lastReplacementChar > 0)
                    {
                        lastReplacementChar--;
                    }
                    else
                    {
                        // If the marker is in the first position, the template is widened by one
                        // so that a slot is left to its left. editwordString is kept in step so
                        // that later index lookups still match.
                        editword.Insert(0, ' ');
                        editwordString = editword.ToString();
                    }
                }
            }

            // if forced decimal point and either no decimal pos currently found or
            // the forced decimal point position is before the decimal point position.
            int pos;
            // The forced decimal point always prints as the real separator. If it comes before the
            // end of zero suppression, it takes that role, so zeros are kept from the decimal
            // point on.
            if (IsPosFound(pos = editwordString.IndexOf(FORCED_DECIMAL_POINT)))
            {
                if (pos < lastReplacementChar || !IsPosFound(lastReplacementChar))
                    lastReplacementChar = pos;
                editword[pos] = decimalPoint;
            }

            // With no blank and no '0', the body edge falls back to the zero-suppression stop
            // point.
            if (!IsPosFound(floatingEndMax))
            {
                // point where asterisk's can no longer stop is the last position of
                // replacement chars.
                floatingEndMax = lastReplacementChar;
            }

            // If using floating asterisk, check if it will occur before 0 or any zero suppress char.
            int floatingAstLastReplacementChar = FindCharInBody(editwordString, '*',
                                                                 floatingEndMax);
            bool isAsteriskFloat = false;
            // An asterisk counts only if it lies inside the body. If it comes before the end of
            // zero suppression, it becomes the new stop point and switches on asterisk fill.
            // Either way, its slot is used for a digit.
            if (IsPosFound(floatingAstLastReplacementChar) && IsPosFound(lastReplacementChar))
            {
                // do the 2 positions conflict?
                if (floatingAstLastReplacementChar < lastReplacementChar)
                {
                    lastReplacementChar = floatingAstLastReplacementChar;
                    isAsteriskFloat = true;
                }
                editword[floatingAstLastReplacementChar] = ' ';

            }
            else if (IsPosFound(floatingAstLastReplacementChar))
            {
                lastReplacementChar = floatingAstLastReplacementChar;
                editword[floatingAstLastReplacementChar] = ' ';
                isAsteriskFloat = true;
            }

            int floatingPos;
            if (IsPosFound(lastReplacementChar))
            {
                // When the stop point is the decimal point itself, it is kept. Otherwise the stop
                // point is made a digit slot, and filling with zeros starts one position to its
                // right.
                if (pos == lastReplacementChar)
                {
                    floatingPos = lastReplacementChar;
                }
                else
                {
                    // make decimal point last floating currency symbol position.
                    editword[lastReplacementChar] = ' ';
                    floatingPos = lastReplacementChar + 1;
                }
            }
            else
            {
                floatingPos = editword.Length;
            }

            // if floating currency symbol, is placed before any digits, ie: "-$99.99"
            bool isFrontCurrencySymboSigns = false;
            int floatingCurrencySymbolStart =
                FindCharInBody(editwordString, '$',
                               floatingEndMax);
            // A '$' right before the stop point floats. A '$' at position 0 is fixed and is
            // handled in the fill loop.
            if (floatingCurrencySymbolStart != 0 && IsPosFound(floatingCurrencySymbolStart) &&
                floatingCurrencySymbolStart + 1 == lastReplacementChar)
            {
                isFrontCurrencySymboSigns = true;
                editword[floatingCurrencySymbolStart] = ' ';
            }

            /*
             * Normally we fill our numeric field from left to right. However,
             * if we have a floating currency symbol in the input string, we
             * need to stop (floatingPos) one spot to the *left* of the fill
             * position because the currency symbol takes the next position in
             * the string. (Example: The number 53 edited with $****.99 would
             * look like this after the normal editing process.
             *
             *     $**53.**
             *
             * Note the & position to the *LEFT* of the 53. The floatingPos variable
             * is set to the index of that position and we stop *filling* our field
             * characters at that position to make room for the currency symbol.
            */
            if (printCurrencySymbol)
            {
                // This moves one more position left, so the printed currency symbol has room next
                // to the digits.
                floatingPos--;
            }

            int indexOfFloat = editwordString.IndexOf("-", StringComparison.CurrentCulture);
            int backFloatSize = 0;

            // A '-' or CR after the body is a trailing sign area, which is blanked for
            // non-negative values. backFloatSize counts the slots from the end of the body to the
            // sign; for CR the extra 1 covers the 'R'.
            if (IsPosFound(indexOfFloat) && indexOfFloat > floatingEndMax)
            {
                backFloatSize = indexOfFloat - floatingEndMax;
            }
            else
            {
                indexOfFloat = editwordString.IndexOf("CR", StringComparison.CurrentCulture);
                if (IsPosFound(indexOfFloat) && indexOfFloat > floatingEndMax)
                {
                    backFloatSize = indexOfFloat + 1 - floatingEndMax;
                }
            }

            // blank out back currency symbol location if value is non-negative value.
            if (backFloatSize != 0 && !isNegative)
            {
                for (int index = 0; index < backFloatSize; index++)
                    editword[floatingEndMax + 1 + index] = ' ';
            }

            bool hasFloatNeg = false;
            indexOfFloat = editwordString.IndexOf(FLOATING_NEGATIVE_CHAR);
            if (IsPosFound(indexOfFloat))
            {
                if (isNegative)
                    hasFloatNeg = true;

                // The floating-negative marker is taken out of the template, so every position
                // after it moves left by one. The indexes used below are adjusted for
                // this.
                editword.Remove(indexOfFloat, 1);
                if (floatingEndMax > indexOfFloat)
                    floatingEndMax--;
                if (floatingPos > indexOfFloat)
                    floatingPos--;
                if (floatingAstLastReplacementChar > indexOfFloat)
                    floatingAstLastReplacementChar--;
            }

            int editwordLength = editword.Length;
            int emptySpaceCheck = 0;
            // This counts the digit slots. A '&' after the body always prints as a blank.
            for (int index = 0; index < editwordLength; index++)
            {
                // count how many empty places (' ') we have in the edit code.
                if (editword[index] == ' ')
                    emptySpaceCheck++;
                if (index > floatingEndMax && editword[index] == '&')
                {
                    editword[index] = ' ';
                }
            }

            int valueStringLength = valueString.Length;
            // If there are more significant digits than blank slots, a FormatException is thrown
            // that shows the template and both counts.
            if (valueStringLength > emptySpaceCheck)
            {
                IFormatProvider provider = CYRIVO.DataGate.Client.Properties.WinformsMessages.Culture;
                string format = CYRIVO.DataGate.Client.Properties.WinformsMessages.EditCode_BadFmt;
                string editwordText = editword.ToString();
                int spaceCount = emptySpaceCheck;
                string valueText = valueString;
                int valueLength = valueStringLength;
                throw new FormatException(string.Format(provider, format, new object[] { editwordText, spaceCount, valueText, valueLength }));
            }

            int readValueStringIdx = valueString.Length - 1;
            // Digits are filled from right to left, starting at the body edge. '&' and separators
            // stay in place while there are digits left.
            for (int index = floatingEndMax; index >= 0; index--)
            {
                if (readValueStringIdx >= 0)
                {
                    // pull the current char from the inputString and place it
                    // on the editword, if editword char is ' ', then replace from
                    // back to front, if we hit a & make it a ' ' first.
                    if (editword[index] == ' ')
                    {
                        editword[index] = valueString[readValueStringIdx--];
                    }
                    else if (editword[index] == '&')
                    {
                        editword[index] = ' ';
                    }
                }
                else
                {
                    // out of inputString, fill rest with '0', but first take care of special cases.
                    if (editword[index] == thousandSeparator && index <= floatingPos)
                    {
                        // take care of ',' and input string bigger than edit code.
                        editword[index] = ' ';
                    }

                    if (index >= floatingPos)
                    {
                        // only fill with 0's after floatingPos
                        if (editword[index] == ' ')
                        {
                            editword[index] = '0';
                        }
                        else if (editword[index] == '&')
                        {
                            editword[index] = ' ';
                        }
                    } //take care of the FloatingPos negative.
                    else if (hasFloatNeg)
                    {
                        //It is time to do floating negative.
                        editword[index] = '-';
                        hasFloatNeg = false;//already used
                    }
                    else if (isFrontCurrencySymboSigns || printCurrencySymbol)
                    {
                        // shift everything to the right where the currency symbol is
                        // and place the currency symbol at that position.
                        // If floating currency symbol and no '0' floating points,
                        // (Example: $****, then we need to set floatingpos to point to value
                        // digit, and if a ',' appears in edit code *before* that position,
                        // then it needs to be floated as well.
                        // First, find first place to shift all characters. This is *after* any commas.

                        for (int index2 = 0; index2 < editwordLength; index2++)
                        {
                            char currentChar = editword[index];
                            if (currentChar == ' ' || currentChar == ',')
                                break;
                            else
                                index--;
                        }
                        //shift everything to the right where the currency symbol is.
                        StringBuilder afterCurrencySymbolText = new StringBuilder(editword.ToString().Substring(0, index));
                        // The character at index is replaced by the currency symbol. Both currency
                        // flags are then cleared, so the symbol is placed only once.
                        afterCurrencySymbolText.Append(currencySymbol);
                        var remainCurrency = new StringBuilder(editword.ToString().Substring(index + 1));
                        afterCurrencySymbolText.Append(remainCurrency);
                        editword = afterCurrencySymbolText;
                        isFrontCurrencySymboSigns = false;
                        printCurrencySymbol = false;
                    }
                    else if (index == 0 && editword[0] == '$')
                    {
                        //Support for UIs we just need to update the $ sign.
                        StringBuilder templaceDollarValue = new StringBuilder(currencySymbol.ToString(CultureInfo.CurrentCulture));
                        templaceDollarValue.Insert(1, editword.ToString().Substring(1));
                        editword = templaceDollarValue;
                    }
                    else if (isAsteriskFloat && floatingAstLastReplacementChar >= index
                                && editword[index] == ' ')
                    {
                        editword[index] = '*';
                    }
                    else
                    {
                        editword[index] = ' ';
                    }
                }
            }

            // handle memory negative *BEFORE* printCurrencySymbol adds currency symbol!
            if (hasFloatNeg)
            {
                var afterAddingZeros = new StringBuilder("-");
                afterAddingZeros.Append(editword.ToString());
                editword = afterAddingZeros;
            }

            // if not using floating currency symbol, just put it at position 0
            if (isFrontCurrencySymboSigns || printCurrencySymbol)
            {
                var afterCurrencySymbol = new StringBuilder(currencySymbol.ToString(CultureInfo.CurrentCulture));
                afterCurrencySymbol.Append(editword.ToString());
                editword = afterCurrencySymbol;
            }

            return editword.ToString();
        }

        /// <summary>
        /// Cleans up a numeric value by removing extra blanks, leading zeros,
        /// and positive or negative sign.
        /// </summary>
        /// <param name="valueString">The value to be cleaned as a string.</param>
        /// <param name="isNegative">Negative or positive mark.</param>
        /// <remarks>
        /// Also determines if it is negative or not.
        /// </remarks>
        private static void CleanNumericValue(ref string valueString, out bool isNegative)
        {
            var sourceValueString = new StringBuilder(); //empty char string

            bool isAnyNoneZeroDigits = false;
            isNegative = false;

            // first check right side of string for negative numeric indicator.
            int charPos = valueString.Length;
            // A trailing '-' or "CR", ignoring trailing blanks, marks the value as negative.
            for (int index = charPos - 1; index >= 0; index--)
            {
                if (valueString[index] != ' ')
                {
                    if (valueString[index] == '-' || (index > 0 && valueString[index - 1] == 'C' &&
                                                        valueString[index] == 'R'))
                        isNegative = true;
                    break;
                }
            }

            for (int index = 0; index < charPos; index++)
            {
                char currentChar = valueString[index];
                // A '-' anywhere marks the value as negative; every other character that isn't a
                // digit, such as '.' or ',', is dropped.
                if (currentChar == '-')
                {
                    isNegative = true;
                }
                else if (Char.IsDigit(currentChar))
                {
                    // Leading zeros are skipped. For "0.05" only "5" is kept, and the template
                    // supplies the zeros.
                    if (!isAnyNoneZeroDigits && currentChar != '0')
                    {
                        // first 'real' digit found
                        isAnyNoneZeroDigits = true;
                    }
                    if (isAnyNoneZeroDigits)
                    {
                        sourceValueString.Append(currentChar);
                    }
                }
            }

            // if no real digits found, set negative to false.
            if (!isAnyNoneZeroDigits & isNegative)
                isNegative = false;

            // set valueString to new value.
            valueString = sourceValueString.ToString();
        }

        /// <summary>
        /// Deals with -1, checks if position was found.
        /// </summary>
        /// <param name="position">Position of the charecter.</param>
        /// <returns>True if position found, false otherwise.</returns>
        private static bool IsPosFound(int position)
        {
            return !(position == -1);
        }

        /// <summary>
        /// Scans a string for a specified character, but loops inside the PrepValueString
        /// looking only at the body of the string, not the prefix, suffix, currency symbol,
        /// negative signs, etc.
        /// </summary>
        /// <param name="srcString">String to be scanned.</param>
        /// <param name="charToFind">Character to look for.</param>
        /// <param name="lastReplacementCharPos">Position of the last replacement character.</param>
        /// <returns>
        /// The index of <paramref name="charToFind" /> if found, otherwise,
        ///  -1.
        /// </returns>
        private static int FindCharInBody(string srcString, char charToFind,
                                          int lastReplacementCharPos)
        {
            // A missing limit makes any search fail; only matches at or before the limit are
            // reported.
            if (lastReplacementCharPos == -1)
                return -1;

            // Only the first occurrence is checked. If it lies beyond the limit, -1 is returned,
            // even when a later one exists.
            int foundPos = srcString.IndexOf(charToFind);
            if (foundPos == -1 || foundPos > lastReplacementCharPos)
                foundPos = -1;

            return foundPos;
        }
    }
}
