using System;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.Runtime;

namespace CYRIVO.Common
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
     Justification = "Reviewed. As we need to keep this class consistance.")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames",
     MessageId = "decimal", Justification = "Reviewed. As we need to keep this class consistance.")]
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords",
     MessageId = "char", Justification = "Reviewed. As we need to keep this class consistance.")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames",
     MessageId = "Decimal", Justification = "Reviewed. As we need to keep this class consistance.")]
    [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly",
     MessageId = "WinformsMessages.EditCode_InvalidEditCode", Justification = "Reviewed. ")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string",
     Justification = "Reviewed. As we need to keep this class consistance.")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "char",
     Justification = "Reviewed. As we need to keep this class consistance.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
     Justification = "Reviewed. As we will need to refer same code bases in .Net code")]
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
     MessageId = "System.Text.StringBuilder.#ctor(System.String,System.Int32)",
     Justification = "Reviewed. As we need to keep this class consistance.")]
    public static class EditCode
    {
        /// <summary>Returns the <see cref="EditCodes" /> enumeration corresponding to the specified char edit code.</summary>
        /// <param name="editCode">The specified char edit code.</param>
        /// <returns>The <see cref="EditCodes" /> corresponding to the <paramref name="editCode" />.</returns>
        public static EditCodes GetEditCodeEnumFromChar(char editCode)
        {
            // The ToUpper works for EN, not for French.
            // We need to always compare with EN's alpha edit codes.
            char editCodeUpper = (Convert.ToString(
                editCode, CultureInfo.CurrentCulture).ToUpperInvariant())[0];

            // Every valid input assigns this before the switch ends; any other character throws,
            // so the return never sees an unassigned value.
            EditCodes returnEditCode;

            // Digits pass through unchanged and letters are compared upper-case, so 'a' and 'A'
            // map to the same code. Letters such as E, F, G, H, I, R, S, T, U and V have no case
            // here and throw.
            switch (editCodeUpper)
            {
                case '1':
                    returnEditCode = EditCodes.One;
                    break;
                case '2':
                    returnEditCode = EditCodes.Two;
                    break;
                case '3':
                    returnEditCode = EditCodes.Three;
                    break;
                case '4':
                    returnEditCode = EditCodes.Four;
                    break;
                case 'A':
                    returnEditCode = EditCodes.A;
                    break;
                case 'B':
                    returnEditCode = EditCodes.B;
                    break;
                case 'C':
                    returnEditCode = EditCodes.C;
                    break;
                case 'D':
                    returnEditCode = EditCodes.D;
                    break;
                case 'J':
                    returnEditCode = EditCodes.J;
                    break;
                case 'K':
                    returnEditCode = EditCodes.K;
                    break;
                case 'L':
                    returnEditCode = EditCodes.L;
                    break;
                case 'M':
                    returnEditCode = EditCodes.M;
                    break;
                case 'N':
                    returnEditCode = EditCodes.N;
                    break;
                case 'O':
                    returnEditCode = EditCodes.O;
                    break;
                case 'P':
                    returnEditCode = EditCodes.P;
                    break;
                case 'Q':
                    returnEditCode = EditCodes.Q;
                    break;
                case 'W':
                    returnEditCode = EditCodes.W;
                    break;
                case 'X':
                    returnEditCode = EditCodes.X;
                    break;
                case 'Y':
                    returnEditCode = EditCodes.Y;
                    break;
                case 'Z':
                    returnEditCode = EditCodes.Z;
                    break;
                default:
                    // Lower-case input that isn't one of the listed letters also ends up here,
                    // because it is upper-cased before the switch.
                    throw new ArgumentException(WinformsMessages.EditCode_InvalidEditCode, "editCode");
            }
            return returnEditCode;

        }

        /// <summary>
        /// Edit code end zero suppress (þ).
        /// </summary>
        private const char EDITCODE_END_ZERO_SUPPRESS = 'þ';

        /// <summary>
        /// Forced decimal point (ý).
        /// </summary>
        private const char FORCED_DECIMAL_POINT = 'ý';

        /// <summary>
        /// Applies edit code and edit word masking on a containing numeric value.
        /// </summary>
        /// <param name="numeric">The numeric value.</param>
        /// <param name="decimals">The number of decimals.</param>
        /// <param name="length">
        /// The length of the string to be returned (incl. thousand separators and decimal point.)
        /// </param>
        /// <param name="editCode">The edit code to apply to the numeric value.</param>
        /// <param name="isAsteriskFill">
        /// A value of 1 for asterisk fill asterisk is converted to space.
        /// </param>
        /// <returns>A string containing the formatted numeric value.</returns>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="length"/> is less than <paramref name="decimals"/>.
        /// </exception>
        public static string Apply(decimal numeric, int decimals, int length,
                            EditCodes editCode, int isAsteriskFill)
        {
            // Checked before the -1 auto-detect below runs, so a length of -1 with non-negative
            // decimals throws here and only takes the auto-detect path when decimals is also -1 or
            // smaller.
            if (length < decimals)
                throw new ArgumentException(WinformsMessages.EditCode_ScaleOverflow, "decimals");

            // The current culture's separators are taken once and passed down as single
            // characters. Only the first char of each is used, so a multi-char group separator
            // gets cut short.
            NumberFormatInfo numberFormatInfo = NumberFormatInfo.CurrentInfo;
            String decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
            String thousandsSeparator = numberFormatInfo.NumberGroupSeparator;

            // These codes print nothing at all for zero: the value 0 returns a single space,
            // whatever length was requested.
            switch (editCode)
            {
                case EditCodes.Two:
                case EditCodes.Four:
                case EditCodes.B:
                case EditCodes.D:
                case EditCodes.K:
                case EditCodes.M:
                case EditCodes.O:
                case EditCodes.Z:
                    if (numeric == 0)
                        return " ";
                    break;
                default:
                    break;
            }

            // A space here tells ApplyEditCode that no currency symbol is printed; this overload
            // never supplies one.
            char characterToPrintDollerSign = ' ';

            bool isAsteriskFileChar = false;

            if (isAsteriskFill == 1)
            {
                isAsteriskFileChar = true;
            }

            // A -1 for either size means "derive from the value". For 123.45 the text is "123.45",
            // so length = 5 and decimals = 5 - 3 = 2. For 120, length = 3 and decimals = 0.
            if (decimals == -1 || length == -1)
            {
                string numTemp = numeric.ToString(numberFormatInfo);
                // The search looks for the current culture's decimal separator, the same one the
                // text was built with.
                int index = numTemp.IndexOf(decimalSeparator, StringComparison.Ordinal); ;

                if (index == -1)
                {
                    length = numTemp.Length;
                    decimals = 0;
                }
                else
                {
                    // The minus sign of a negative value is taken off below, as in the
                    // currency overload.
                    length = numTemp.Length - 1;
                    decimals = length - index;
                }
                if (numeric < 0)
                {
                    length--;
                }
            }

            // X skips all editing and returns the memory-unit form built from the integer digit
            // count and the decimal count.
            if (editCode == EditCodes.X)
            {
                return DataConversions.DecimalToMemUnits(numeric, (length - decimals), decimals);
            }

            // Formats with exactly the decimals wanted; the fixed-point format rounds any extra
            // digits rather than cutting them off.
            string format = ((FormattableString)$"F{decimals}").ToString(numberFormatInfo);

            string numericString = numeric.ToString(format, numberFormatInfo);

            // Only the first character of each separator string reaches the editor.
            return ApplyEditCode(editCode, decimals, length, numericString, decimalSeparator[0],
                                    thousandsSeparator[0], characterToPrintDollerSign, isAsteriskFileChar);
        }

        /// <summary>
        /// Applies edit code and asterisk mask on a containing numeric value.
        /// </summary>
        /// <param name="numeric">The numeric value.</param>
        /// <param name="decimals">The number of decimals.</param>
        /// <param name="length">
        /// The length of the string to be returned (incl. thousand separators and decimal point.)
        /// </param>
        /// <param name="editCode">The edit code to apply to the numeric value.</param>
        /// <param name="currencySymbol">The currency symbol to apply to the numeric value.</param>
        /// <returns>A string containing the formatted numeric value.</returns>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="length"/> is less than <paramref name="decimals"/>.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="currencySymbol"/> is null.
        /// </exception>
        public static string Apply(decimal numeric, int decimals, int length,
                            EditCodes editCode, string currencySymbol)
        {
            // Same precondition as the other overload. It runs before auto-detect, so a -1 length
            // only gets past it when decimals is also negative.
            if (length < decimals)
                throw new ArgumentException(WinformsMessages.EditCode_ScaleOverflowEx, "decimals");

            NumberFormatInfo numberFormatInfo = NumberFormatInfo.CurrentInfo;
            String decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
            String thousandsSeparator = numberFormatInfo.NumberGroupSeparator;

            bool isAsteriskFileChar = false;

            if (decimals == -1 || length == -1)
            {
                string numericString = numeric.ToString(numberFormatInfo);

                int index = numericString.IndexOf(decimalSeparator, StringComparison.Ordinal);
                if (index == -1)
                {
                    length = numericString.Length;
                    decimals = 0;
                }
                else
                {
                    length = numericString.Length - 1;
                    decimals = length - index;
                }
                // A leading '-' is not a digit, so it is dropped from the derived length. For
                // -12.5, length goes from 4 to 3.
                if (numeric < 0)
                {
                    length--;
                }
            }

            if (editCode == EditCodes.X)
            {
                return DataConversions.DecimalToMemUnits(numeric, (length - decimals), decimals);
            }

            // The null check comes after the X shortcut, so an X code with a null symbol still
            // succeeds.
            if (currencySymbol == null)
                throw new ArgumentNullException("currencySymbol");

            string numericString1 = numeric.ToString("F" + decimals.ToString(numberFormatInfo), numberFormatInfo);

            char characterToPrintDollerSign;
            // An empty symbol is turned into a space, which ApplyEditCode reads as "print no
            // currency symbol".
            if (currencySymbol.Length == 0)
            {
                characterToPrintDollerSign = ' ';
            }
            else
            {
                characterToPrintDollerSign = currencySymbol[0];
            }

            return ApplyEditCode(editCode, decimals, length, numericString1, decimalSeparator[0],
                            thousandsSeparator[0], characterToPrintDollerSign, isAsteriskFileChar);
        }

        /// <summary>
        /// Applies <see cref="EditCodes"/> to an input string.
        /// </summary>
        /// <param name="editCode">
        /// <see cref="EditCodes"/> to apply.
        /// </param>
        /// <param name="decimals">
        /// The number of decimal positions in <paramref name="inputString"/>.
        /// </param>
        /// <param name="length">Precision of constant.</param>
        /// <param name="inputString">String to apply <paramref name="editCode"/> to.</param>
        /// <param name="decimalPoint">Decimal point character to be used.</param>
        /// <param name="thousandSeparator">
        /// Character to use for the thousand separator.
        /// </param>
        /// <param name="currencySymbol">
        /// If <paramref name="editCode"/> is <see cref="EditCodes.A"/> then this is the character
        /// to use for the currency symbol. Otherwise, it is ignored.
        /// </param>
        /// <param name="isAsteriskFill">if Asterisk the fill should be true.</param>
        /// <returns>The result of applying <paramref name="editCode"/> to <paramref name="inputString"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="inputString"/> is a null reference.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <paramref name="length"/> is zero or negative.
        /// </exception>
        public static string ApplyEditCode(EditCodes editCode, int decimals, int length,
            string inputString, char decimalPoint, char thousandSeparator,
            char currencySymbol, bool isAsteriskFill)
        {
            // Both checks come before any indexing; inputString[0] below also needs a non-empty
            // string, which these checks don't cover.
            if (length <= 0)
            {
                throw new ArgumentException(WinformsMessages.EditCode_PrecUnderflow, "length");
            }
            if (inputString == null)
                throw new ArgumentNullException("inputString");

            // The date separator is always a character so it is safe to chop off
            // any extra characters that the separator *might* be.
            char dateSeparator = DateTimeFormatInfo.CurrentInfo.DateSeparator[0];

            // Every branch below sets this before the final return.
            StringBuilder editword;
            bool printCurrencySymbol = true;

            // A space as currencySymbol is the signal for "no currency symbol". That is how both
            // Apply overloads tell this method to leave it out.
            if (currencySymbol == (' '))
                printCurrencySymbol = false;

            bool isSuppressLeadingWhiteSpaces = false;
            bool fillTheStringWithLeadingZeros = false;
            bool isNegative = false;

            // Only a leading minus counts; the Apply overloads always put the sign first through
            // the F format.
            if (inputString[0] == '-')
                isNegative = true;

            // W and Y ignore decimals and fill a fixed date-style template picked by length. The
            // '0' in the template marks where zero suppression stops.
            if (editCode == EditCodes.W)
            {
                // W edit code operates off a different edit code all together.
                StringBuilder tempString = new StringBuilder();

                // W accepts lengths 5 to 8 only; any other length throws below.
                if (length == 5)
                {
                    tempString.Append("0 " + dateSeparator + "   ");
                }
                else if (length == 6)
                {
                    tempString.Append("  0 " + dateSeparator + "  ");
                }
                else if (length == 7)
                {
                    tempString.Append("  0 " + dateSeparator + "   ");
                }
                else if (length == 8)
                {
                    tempString.Append("  0 " + dateSeparator + "  " + dateSeparator + "  ");
                }
                else
                {
                    throw new ArgumentException(WinformsMessages.EditCode_BadW, "length");
                }

                editword = new StringBuilder(
                    EditWord.ApplyEditWord(
                        tempString.ToString(), inputString, decimalPoint, thousandSeparator,
                        currencySymbol, printCurrencySymbol, false));

                // The flag is never set in the W branch, so this removal doesn't happen for W.
                if (isSuppressLeadingWhiteSpaces && editword[0] == ' ')
                    editword.Remove(0, 1);

            }
            else if (editCode == EditCodes.Y)
            {
                // Y edit code also works off a different string entirely
                StringBuilder tempString = new StringBuilder();
                // Y accepts lengths 3 to 9. Lengths 3 to 6 also drop one leading blank from the
                // result, so the output isn't padded wider than the digits.
                if (length == 3)
                {
                    isSuppressLeadingWhiteSpaces = true;
                    tempString.Append("0 " + dateSeparator + " ");
                }
                else if (length == 4)
                {
                    isSuppressLeadingWhiteSpaces = true;
                    tempString.Append("0 " + dateSeparator + "  ");
                }
                else if (length == 5)
                {
                    isSuppressLeadingWhiteSpaces = true;
                    tempString.Append("0 " + dateSeparator + "  " + dateSeparator + " ");
                }
                else if (length == 6)
                {
                    isSuppressLeadingWhiteSpaces = true;
                    tempString.Append("0 " + dateSeparator + "  " + dateSeparator + "  ");
                }
                else if (length == 7)
                {
                    tempString.Append(" 0 " + dateSeparator + "  " + dateSeparator + "  ");
                }
                else if (length == 8)
                {
                    tempString.Append("  0 " + dateSeparator + "  " + dateSeparator + "  ");
                }
                else if (length == 9)
                {
                    tempString.Append("   0 " + dateSeparator + "  " + dateSeparator + "  ");
                }
                else
                {
                    throw new ArgumentException(WinformsMessages.EditCode_BadY, "length");
                }

                editword = new StringBuilder(
                    EditWord.ApplyEditWord(
                        tempString.ToString(), inputString, decimalPoint, thousandSeparator,
                        currencySymbol, printCurrencySymbol, false));

                if (isSuppressLeadingWhiteSpaces && editword[0] == ' ')
                    editword.Remove(0, 1);

            }
            else if (editCode == EditCodes.Z)
            {
                // Z edit code removes all zero's.  If input string is all zero's
                // output string is all blanks.
                editword = new StringBuilder(new String(' ', length + 1));
                // The template is one wider than length, so length digits plus one spare slot fit
                // without overrunning. More digits than that would throw.
                int element = 0;
                for (int index = 0; index < inputString.Length; index++)
                {
                    char currentChar = inputString[index];
                    if (Char.IsDigit(currentChar))
                    {
                        editword[element] = currentChar;
                        element++;
                    }
                }
                // The digits are trimmed, leading zeros are removed, and the result is
                // right-aligned to length. An all-zero value therefore becomes length blanks; the
                // minus sign and decimal point are never shown.
                editword = new StringBuilder(editword.ToString().Trim().TrimStart(('0')).PadLeft(length, ' '));
            }
            else
            {
                // From here on the codes 1-4, A-D, J-Q and None are handled: a blank template is
                // built, marker characters are put in it, and then it is filled through EditWord.
                bool usesLeadingZeros = UsesLeadingZeros(editCode);

                int editWordLength = length;

                // Certain edit codes use thousands separators,
                // so we allow 1 extra char for each group of 3 to
                // hold the separators.
                bool printThousandsSeparater = UsesThousandsSeparater(editCode);

                bool printDecimals = UsesDecimalPoint(editCode);

                // A value with only decimals (length == decimals) still counts one integer place,
                // so the separator count below doesn't go negative.
                int integralPortion = length - decimals;
                if (integralPortion == 0)
                    integralPortion++;

                // One separator for each full group of three beyond the first. For 7 integer
                // digits: (7 - 1) / 3 = 2 extra characters, as in 1,234,567.
                if (printThousandsSeparater)
                {
                    //for loop for every 3 digits add one character in the inputString
                    editWordLength += (integralPortion - 1) / 3;
                }

                // One more slot for the decimal point. For length 7 with 2 decimals and
                // separators: 7 + 1 + 1 = 9, as in 12,345.67.
                if (decimals != 0 && printDecimals)
                {
                    // we need to handle the decimal points
                    editWordLength++;
                }

                editword = new StringBuilder(new String(' ', editWordLength));

                // Codes without leading zeros print an all-zero value as blanks. Only the
                // negative-sign slots are added, so the width still matches a non-zero result.
                if (!usesLeadingZeros)
                {
                    // scan the inputString and see if all the digits are 0's
                    bool isAllZeroInString = true;
                    for (int index = 0; isAllZeroInString && index < inputString.Length; index++)
                    {
                        char currentChar = inputString[index];
                        if (Char.IsDigit(currentChar) && currentChar != '0')
                        {
                            isAllZeroInString = false;
                            break;
                        }
                    }

                    if (isAllZeroInString)
                    {
                        //common for all this part
                        editword = AddBlanksToNonNegativeValues(editword, editCode);
                        return editword.ToString();
                    }
                }

                // First, determine where to place the decimal point *character*.
                if (decimals != 0 && printDecimals)
                {
                    // Put a forced decimal point in the template where the decimal point
                    // belongs.
                    editword[editWordLength - decimals - 1] = FORCED_DECIMAL_POINT;
                }
                else if (usesLeadingZeros && !isAsteriskFill)
                {
                    // No decimals, but edit code supports leading zeros, so
                    // use the "last position where filling blanks ends" character,
                    // preceeded by a zero.
                    //Indicator day it is special case don't fill the end with '0'.
                    if (printDecimals)
                        editword[editWordLength - decimals - 1] = EDITCODE_END_ZERO_SUPPRESS;
                    else
                    {
                        // The extra '0' forces zeros all the way through; it is taken off again
                        // once editing is done.
                        fillTheStringWithLeadingZeros = true;
                        editword.Insert(0, '0');
                    }
                }

                // Now set the thousands separators
                if (printThousandsSeparater)
                {
                    // Separators go every 4 positions (3 digits plus the separator), counting back
                    // from the position just left of the decimal point or the end.
                    int indexOfInputDataForDigitThree;
                    if (decimals != 0 && printDecimals)
                    {
                        // For "      ý  " the ý is at 6, so separators go at 2 and then stop. That
                        // gives 12,345.67.
                        indexOfInputDataForDigitThree = editword.ToString().IndexOf(FORCED_DECIMAL_POINT) - 4;
                    }
                    else
                    {
                        indexOfInputDataForDigitThree = editword.Length - 4;
                    }

                    while (indexOfInputDataForDigitThree >= 0)
                    {
                        editword[indexOfInputDataForDigitThree] = thousandSeparator;
                        indexOfInputDataForDigitThree -= 4;
                    }
                }

                // Set the asterisk mask if applicable.
                if (isAsteriskFill)
                {
                    // An asterisk just left of the decimal point marks the floating asterisk fill
                    // for EditWord. With no decimals this is the second to last slot.
                    editword[editWordLength - decimals - 2] = '*';
                }

                // One leading slot is reserved, which EditWord fills with the currency symbol.
                if (printCurrencySymbol)
                    editword.Insert(0, ' ');

                editword = new StringBuilder(
                    EditWord.ApplyEditWord(
                        editword.ToString(), inputString, decimalPoint, thousandSeparator,
                        currencySymbol, printCurrencySymbol, false));

                // This removes the '0' that was added when forcing leading zeros.
                if (fillTheStringWithLeadingZeros)
                    editword.Remove(0, 1);

                // Positive values get blank padding where the CR or '-' would go, so positive and
                // negative results line up in width.
                if (!isNegative || inputString == "0")
                {
                    // if a positive value, maybe put some blanks after value to make output
                    // string is same length as edit code string.
                    editword = AddBlanksToNonNegativeValues(editword, editCode);
                }
                else
                {
                    // take care of leading, trailing, and parens negative handling
                    if (UsesCR(editCode))
                        editword.Append("CR");

                    if (UsesTrailingNegative(editCode))
                        editword.Append('-');

                    if (UsesLeadingNegative(editCode))
                    {
                        // the leading negative shows up right next to the value,
                        // so we need to scan backwards until we find a non-value holder.
                        // also, only 4 digits are allowed, so if we have more than that
                        // then no leading negative is shown
                        int indexOfLastPressEdit = editword.ToString().LastIndexOf(' ');
                        // This test is always true, since LastIndexOf never returns a value at or
                        // past Length. So a leading sign is always inserted.
                        if (indexOfLastPressEdit < editword.Length)
                            editword.Insert(indexOfLastPressEdit + 1, '-');
                    }
                }
            }

            return editword.ToString();
        }

        /// <summary>
        /// Add Blanks to non-negative values.
        /// </summary>
        /// <param name="editword">The string builder object.</param>
        /// <param name="editCode">The edit code to apply to the blanks.</param>
        /// <returns>StringBuilder object.</returns>
        private static StringBuilder AddBlanksToNonNegativeValues(StringBuilder editword,
                                    EditCodes editCode)
        {
            // The padding matches the suffix: two blanks for CR, one for a trailing '-', and one
            // leading blank for a leading '-'.
            if (UsesCR(editCode))
                editword.Append("  ");

            if (UsesTrailingNegative(editCode))
                editword.Append(' ');

            if (UsesLeadingNegative(editCode))
                editword.Insert(0, " ");

            return editword;
        }

        /// <summary>
        /// Returns if the given numeric edit code is Cr or not.
        /// </summary>
        /// <param name="editCode">The edit code.</param>
        /// <returns>True if code is Cr, false otherwise.</returns>
        private static bool UsesCR(EditCodes editCode)
        {
            switch (editCode)
            {
                case EditCodes.A:
                case EditCodes.B:
                case EditCodes.C:
                case EditCodes.D:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns if the given numeric edit code is trailing negative or not.
        /// </summary>
        /// <param name="editCode">The edit code.</param>
        /// <returns>True if code is trailing negative, false otherwise.</returns>
        private static bool UsesTrailingNegative(EditCodes editCode)
        {
            switch (editCode)
            {
                case EditCodes.J:
                case EditCodes.K:
                case EditCodes.L:
                case EditCodes.M:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns if the given numeric edit code is leading negative.
        /// </summary>
        /// <param name="editCode">The edit code.</param>
        /// <returns>True if code is leading negative, false otherwise.</returns>
        private static bool UsesLeadingNegative(EditCodes editCode)
        {
            switch (editCode)
            {
                case EditCodes.N:
                case EditCodes.O:
                case EditCodes.P:
                case EditCodes.Q:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns if the given numeric edit code use thousand separatrs or not.
        /// </summary>
        /// <param name="editCode">The edit code.</param>
        /// <returns>True if code is having thousand sperator.</returns>
        public static bool UsesThousandsSeparater(EditCodes editCode)
        {
            switch (editCode)
            {
                case EditCodes.One:
                case EditCodes.Two:
                case EditCodes.A:
                case EditCodes.B:
                case EditCodes.J:
                case EditCodes.K:
                case EditCodes.N:
                case EditCodes.O:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns if the given numeric edit code uses a decimal point or not.
        /// </summary>
        /// <param name="editCode">The edit code.</param>
        /// <returns>True if code is having a decimal point.</returns>
        private static bool UsesDecimalPoint(EditCodes editCode)
        {
            // Every code except W and Y uses a decimal point. X and Z return before this is asked.
            if (editCode == EditCodes.W || editCode == EditCodes.Y)
                return false;

            return true;
        }

        /// <summary>
        /// Returns if the given numeric edit code supports leading zeros or not.
        /// </summary>
        /// <param name="editCode">The edit code.</param>
        /// <returns>True if code is leading zeroes, false otherwise.</returns>
        private static bool UsesLeadingZeros(EditCodes editCode)
        {
            switch (editCode)
            {
                case EditCodes.One:
                case EditCodes.Three:
                case EditCodes.A:
                case EditCodes.C:
                case EditCodes.J:
                case EditCodes.L:
                case EditCodes.N:
                case EditCodes.P:
                    return true;
            }
            return false;
        }
    }
}
