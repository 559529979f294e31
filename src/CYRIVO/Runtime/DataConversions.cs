using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.Runtime
{
  /// <summary>
  /// Provides necessary data conversion functionality for RecordAsBuffer class.
  /// </summary>
  public static class DataConversions
  {
    #region Nested types
    public enum Limits
    {
      MaxDigits = 28,
      MaxIntegralDigits = 28,
      MaxDecimalDigits = 28
    }
    #endregion

    #region Private Constant Values
    /// <summary>
    /// Adding 16 to a character code moves a digit into the negative zone, so '0' (48) becomes 64
    /// and '5' (53) becomes 69; the packed reader also uses it as the nibble divisor, splitting a
    /// character code into a high nibble (code / 16) and a low nibble (code % 16).
    /// </summary>
    const Int16 NegativeZone = 16;
    /// <summary>
    /// Sign nibble written after the last packed digit of a non-negative value.
    /// </summary>
    const Int16 positiveNibble = 15;
    /// <summary>
    /// Sign nibble that marks a packed value as negative; it is the only low nibble the reader
    /// treats as negative.
    /// </summary>
    const Int16 negativeNibble = 13;
    #endregion
    #region Public end Internal Properties

    /// <summary>
    /// Exposes the same table that FixateDecimal indexes, so index n holds 10^n for n from 0 to 28.
    /// </summary>
    public static IEnumerable<decimal> PowersOfTen { get { return s_powersOfTen; } }
    public static IEnumerable<decimal> InversePowersOfTen { get { return s_inversePowersOfTen; } }    
    #endregion

    #region Public Methods
    /// <summary>
    /// Formats a decimal value to string.
    /// </summary>
    /// <param name="number">Decimal number</param>
    /// <param name="integrals">No of integral digits of the number.</param>
    /// <param name="decimals">No of decimal digits of the number.</param>
    /// <returns>Formatted string</returns>
    public static string DecimalToMemUnits(decimal number, int integrals, int decimals)
    {
      // The value is trimmed to the field's digits before it is formatted, so an oversize value
      // loses its high-order digits instead of failing.
      return DecimalToMemUnits(FixateDecimal(integrals + decimals, decimals, number, false), integrals, decimals, false);
    }

    /// <summary>
    /// Formats a decimal value to string handling signed number.
    /// </summary>
    /// <param name="number">Decimal number value</param>
    /// <param name="integrals">No of integral digits of the number.</param>
    /// <param name="decimals">No of decimal digits of the number.</param>
    /// <returns>Formatted string</returns>
    public static string DecimalToMemUnitsSigned(decimal number, int integrals, int decimals)
    {
      // Unlike DecimalToMemUnits, a negative value shifts every digit into the negative zone, not
      // just the last one.
      return DecimalToMemUnits(FixateDecimal(integrals + decimals, decimals, number, false), integrals, decimals, true);
    }


    /// <summary>
    /// Formats a decimal value to string broken up at decimals.
    /// </summary>
    /// <param name="number">Decimal number value</param>
    /// <param name="integrals">No of integral digits of the number.</param>
    /// <param name="decimals">No of decimal digits of the number.</param>
    /// <param name="isSigned">Indicates whether the numbers are signed.</param>
    /// <returns>Formatted string</returns>
    private static string DecimalToMemUnits(decimal number, int integrals, int decimals, bool isSigned) {
      bool isNegative = number < decimal.Zero;
      if (isNegative) {
        number = -number; // make absolute
      }

      NumberFormatInfo culture = NumberFormatInfo.InvariantInfo;
      // "F" with the scale gives exactly that many fraction digits, so removing the '.' leaves an
      // integer scaled by 10^decimals; 12.3 with 2 decimals becomes "12.30", then "1230".
      string format = "F" + decimals.ToString(culture);
      string str = number.ToString(format, culture);
      int digits = integrals + decimals;
      int pos = str.IndexOf('.');

      // Remove '.'
      if (pos > 0) {
        str = str.Remove(pos, 1);
      }

      //Remove leading zeroes.
      str = str.TrimStart('0');

      // Check if we have digits more than lengths.
      if (str.Length > digits) {
        // Keeps the leftmost digits when the text is longer than the field.
        str = str.Remove(digits);
      } else {
        // A value of zero trims to an empty string here and pads back to all zeros.
        str = str.PadLeft(digits, ZERO_CHAR);
      }

      // If the value is negative, shift the digits (or only the last one) into the negative zone.
      if (isNegative) {
        if (isSigned) {
          char[] strChars = new char[digits];
          for (int i = 0; i < digits; i++) {
            int chr = System.Convert.ToInt32((str[i])) + NegativeZone;
            strChars[i] = System.Convert.ToChar(chr);
          }
          str = new string(strChars);
        } else {
          char lastChar = str[digits - 1];
          lastChar = System.Convert.ToChar(System.Convert.ToInt32(lastChar) + NegativeZone);
          str = str.Remove(digits - 1, 1);
          str = str + lastChar.ToString(); // have to call ToString else it would be treated as int.
        }
      }

      return str;
    }

    /// <summary>
    /// Converts a string in mainframe format to decimal value.
    /// </summary>
    /// <param name="digits">String in mainframe format</param>
    /// <param name="integrals">No of integral digits of the number.</param>
    /// <param name="decimals">No of decimal digits of the number.</param>
    /// <returns>equivalent decimal value</returns>
    public static decimal MemUnitsToDecimal(string digits, int integrals, int decimals) {
      if (digits == null) {
        throw new ArgumentNullException("digits");
      }
      char[] chars = digits.ToCharArray();
      // The sign is read only from the last digit: a character above '9' means it was shifted into
      // the negative zone. The string must hold at least integrals + decimals characters.
      bool isNegative = chars[integrals + decimals - 1] > InvChar;
      decimal ten = new decimal(10);
      decimal integralPart = decimal.Zero;
      // Compute Integral part
      for (int i = 0; i < integrals; i++) {
        integralPart = (integralPart * ten) + DataConversions.GetCharValue(chars[i]);
      }

      // Compute decimal part
      decimal decimalPart = decimal.Zero;
      // Walks the fraction digits from right to left and divides by ten at each step, so "25" with
      // 2 decimals gives (0 + 5) / 10 = 0.5, then (0.5 + 2) / 10 = 0.25.
      for (int i = integrals + decimals - 1; i >= integrals; i--) {
        decimalPart = (decimalPart + DataConversions.GetCharValue(chars[i])) / ten;
      }

      // If it is negative, then complement
      decimal totalNumber = integralPart + decimalPart;
      if (isNegative) {
        totalNumber = -totalNumber;
      }

      // Trims the result back to the field's digits and scale without an overflow check.
      return DataConversions.FixateDecimal(integrals + decimals, decimals, totalNumber, false);
    }

    /// <summary>
    /// Trims the given decimal according to the input provided
    /// </summary>
    /// <param name="digits">No of digits in the input decimal number</param>
    /// <param name="decimals">No of decimal digits to round/trim the input decimal number</param>
    /// <param name="number">input decimal number</param>
    /// <returns>fixed decimal number</returns>
    public static decimal FixateDecimal(int digits, int decimals, decimal number, bool checkOverflow) {
      if (digits < decimals)
        throw new ArgumentException(WinformsMessages.DataConversions_DigitsLessThanDecimals, "digits");
      if (digits == 0)
        throw new ArgumentException(WinformsMessages.DataConversions_DigitsIsZero, "digits");

      // Zero takes a separate path: 1 (or 0.1 when the field has no integral digits) is fixed to
      // the field and the same amount is subtracted again, so the result is zero carrying the
      // field's scale.
      if (number == decimal.Zero) {
        if (digits == decimals)
          return FixateDecimal(digits, decimals, new decimal(1, 0, 0, false, 1), checkOverflow) - new decimal(1, 0, 0, false, 1);
        else
          return FixateDecimal(digits, decimals, decimal.One, checkOverflow) - decimal.One;
      }

      // Also guards the table lookups below, since both tables stop at index 28.
      if (digits > (int)Limits.MaxDigits) {
        throw new ArgumentException(string.Format(WinformsMessages.Culture, WinformsMessages.DataConversions_PrecOverflowFmt, (int)Limits.MaxDigits), "digits");
      }

      // Let us remove the integral part which cannot be accommodated
      int integrals = digits - decimals;

      // Check for overflow
      if (checkOverflow && ((number / s_powersOfTen[integrals]) >= decimal.One)) {
        throw new OverflowException();
      }

      // Drops integral digits that do not fit; 12345.6 in a field of 5 digits with 2 decimals
      // keeps 345.6.
      number = number % s_powersOfTen[integrals];

      // Let us round it 
      number -= number % s_inversePowersOfTen[decimals];

      // return rounded value
      return decimal.Round(number, decimals);
    }

    /// <summary>
    /// Gets the decimal value from the given input string.
    /// </summary>
    /// <param name="baseString">Input Packed Decimal.</param>
    /// <param name="decimalCount"></param>
    /// <returns>decimal value</returns>
    public static decimal MapToPacked(string baseString, int decimalCount) {
      if (decimalCount > (int)Limits.MaxDecimalDigits) {
        throw new ArgumentException(string.Format(WinformsMessages.Culture, WinformsMessages.DataConversions_ScaleOverflowFmt, (int)Limits.MaxDecimalDigits), "decimalCount");
      }
      if (baseString == null)
      {
        throw new ArgumentNullException(baseString);
      } 
      char[] charArray = baseString.ToCharArray();
      // Let's take the sign symbol
      bool isNegative = false;
      // Each character holds one byte; the last byte carries the final digit in its high nibble
      // and the sign in its low nibble.
      Int16 lastInt = Convert.ToInt16(charArray[charArray.Length - 1]);
      if (lastInt % NegativeZone == negativeNibble) {
        isNegative = true;
      }

      // Let's take the number part
      decimal packedDecimal = decimal.Zero;
      // Every byte before the last one holds two digits, so the running value moves left by 100
      // for each byte.
      for (int i = 0; i <= charArray.Length - 2; i++) {
        packedDecimal = packedDecimal * 100;
        Int16 intChar = Convert.ToInt16(charArray[i]);
        // The high nibble is the tens digit and the low nibble is the units digit; nibbles above 9
        // are not checked.
        packedDecimal += (intChar / NegativeZone * 10 + intChar % NegativeZone);
      }

      //Add the last number
      packedDecimal = packedDecimal * 10 + (lastInt / NegativeZone);
      // Places the decimal point by dividing by 10^scale; a scale above 28 is rejected before this
      // lookup.
      packedDecimal = packedDecimal / s_powersOfTen[decimalCount];

      if (!isNegative) {
        return packedDecimal;
      }

      return -packedDecimal;
    }

    private  const char ZERO_CHAR = '0';
    private const char InvChar = '9';

    /// <summary>
    /// Converts a decimal value to mainframe string format of the specified number of digits and decimals
    /// </summary>
    /// <param name="number">Decimal number value</param>
    /// <param name="digits">No of digits in the number</param>
    /// <returns>String format in mainframe format</returns>
    public static string MapFromPacked(decimal number, int digits) { 
      // Packed layout has two digits per byte plus a sign nibble, so 5 digits take 3 bytes and 4
      // digits also take 3 bytes.
      int numBytes = digits / 2 + 1;
      char[] retValue = new char[numBytes];

      bool isNegative = false;

      // If it is negative, make it absolute.
      if (number < decimal.Zero) {
        isNegative = true;
        number = -number;
      }

      // Remove the '.'
      NumberFormatInfo culture = NumberFormatInfo.InvariantInfo;
      // The text keeps the value's own scale, so the digits are packed as written and are not
      // padded to a fixed number of decimals.
      string strNumber = number.ToString(culture);
      int dotIndex = strNumber.IndexOf(".", StringComparison.CurrentCulture);
      if (dotIndex != -1) {
        strNumber = strNumber.Remove(dotIndex, 1);
      }

      // You know there is an overhead of delegating this to look for converting the string into base integer.
      Char[] decimalChars = strNumber.ToCharArray();

      // Determining the sign notation.
      Int16 signSymbol = isNegative ? negativeNibble : positiveNibble;

      // Pick the last number and append it with sign notation
      Int16 result = (Int16)Char.GetNumericValue(strNumber, strNumber.Length - 1);
      // The last digit goes into the high nibble and the sign into the low nibble of the final
      // byte.
      result = (Int16)((result << 4) + signSymbol);

      // Forward Pointer
      int forwardPointer = numBytes - 2;
      digits = digits - 1;
     
      // Backward Pointer
      int index = decimalChars.Length - 2;


      // Fills bytes from the right, two digits at a time, until the declared digit count runs out;
      // a byte with no digits left stays 0.
      while (digits > 0) {
        Int16 temp = 0;

        // This will happen only for the case where number of digits is one.
        if (index == 0) {
          temp = (short) Char.GetNumericValue(strNumber, index);
        } else if (index > 0) {
          Int16 temp1 = (Int16)Char.GetNumericValue(strNumber, index - 1);
          Int16 temp2 = (Int16)Char.GetNumericValue(strNumber, index);
          temp = (Int16)((temp1 << 4) + temp2);
        }

        retValue[forwardPointer] = Convert.ToChar(temp);

        forwardPointer--;
        index--;

        // The index moved back once above and moves back once more here, so each pass uses two
        // digits.
        digits = digits - 2;
        index--;

      }

      //This can be incorporated inside of the loop, at the end. For the sake of simplicity, wrote it here
      retValue[numBytes - 1] = Convert.ToChar(result);
      return new string(retValue);
    }
    #endregion

    #region Internal Methods
    /// <summary>
    /// Returns the numerical value for the given digit.
    /// </summary>
    /// <param name="c">Input digit</param>
    /// <returns>returns the numerical value of the given digit.</returns>
    public static int GetCharValue(char c) {
      // Works on both plain and negative-zone digits, since only the low four bits are kept: '5'
      // (53) and its negative form 69 both give 5.
      int num = Convert.ToInt32(c);

      // Strip the zone nibble off the numeral
      num = num & 0x0f;      

      int charValue = EnsureValidDigit(num);
      return charValue;
    }    

    // This value accomodates the 28 digit precision for calculation
    internal static readonly decimal[] s_powersOfTen = new decimal[] {
                                                                      decimal.One,
                                                                      new decimal(10),
                                                                      new decimal(100),
                                                                      new decimal(1000),
                                                                      new decimal(10000),
                                                                      new decimal(100000),
                                                                      new decimal(1000000),
                                                                      new decimal(10000000),
                                                                      new decimal(100000000),
                                                                      new decimal(1000000000),
                                                                      new decimal(10000000000L),
                                                                      new decimal(100000000000L),
                                                                      new decimal(1000000000000L),
                                                                      new decimal(10000000000000L),
                                                                      new decimal(100000000000000L),
                                                                      new decimal(1000000000000000L),
                                                                      new decimal(10000000000000000L),
                                                                      new decimal(100000000000000000L),
                                                                      new decimal(1000000000000000000L),
                                                                      new decimal(10000000000000000000),
                                                                       new decimal(1661992960, 1808227885,5, false, 0),
                                                                      new decimal(-559939584, 902409669, 54, false, 0),
                                                                      new decimal(-1304428544, 434162106, 542, false, 0),
                                                                        new decimal(-159383552, 46653770, 5421, false, 0),
                                                                      new decimal(-1593835520, 466537709, 54210, false, 0),
                                                                      new decimal(1241513984, 370409800, 542101, false, 0),
                                                                      new decimal(-469762048, -590869294, 5421010, false, 0),
                                                                      new decimal(-402653184, -1613725636, 54210108, false, 0),
                                                                      new decimal(268435456, 1042612833, 542101086, false, 0),
                                                                     };

    //This value accomodates the 28 digit precision for calculation
    internal static readonly decimal[] s_inversePowersOfTen = new decimal[] {
                                                                              decimal.One,
                                                                              new decimal(1, 0, 0, false, 1),
                                                                              new decimal(1, 0, 0, false, 2),
                                                                              new decimal(1, 0, 0, false, 3),
                                                                              new decimal(1, 0, 0, false, 4),
                                                                              new decimal(1, 0, 0, false, 5),
                                                                              new decimal(1, 0, 0, false, 6),
                                                                              new decimal(1, 0, 0, false, 7),
                                                                              new decimal(1, 0, 0, false, 8),
                                                                              new decimal(1, 0, 0, false, 9),
                                                                              new decimal(1, 0, 0, false, 10),
                                                                              new decimal(1, 0, 0, false, 11),
                                                                              new decimal(1, 0, 0, false, 12),
                                                                              new decimal(1, 0, 0, false, 13),
                                                                              new decimal(1, 0, 0, false, 14),
                                                                              new decimal(1, 0, 0, false, 15),
                                                                              new decimal(1, 0, 0, false, 16),
                                                                              new decimal(1, 0, 0, false, 17),
                                                                              new decimal(1, 0, 0, false, 18),
                                                                              new decimal(1, 0, 0, false, 19),
                                                                              new decimal(1, 0, 0, false, 20),
                                                                              new decimal(1, 0, 0, false, 21),
                                                                              new decimal(1, 0, 0, false, 22),
                                                                              new decimal(1, 0, 0, false, 23),
                                                                              new decimal(1, 0, 0, false, 24),
                                                                              new decimal(1, 0, 0, false, 25),
                                                                              new decimal(1, 0, 0, false, 26),
                                                                              new decimal(1, 0, 0, false, 27),
                                                                              new decimal(1, 0, 0, false, 28),
                                                                     }; 
    /// <summary>
    /// Rejects a low nibble from 10 to 15, which means the character is not a digit.
    /// </summary>
    private static int EnsureValidDigit(int digit) {
      if ( digit > 9 )
        throw new FormatException(WinformsMessages.DataConversions_InvFixedDecFormat);
      return digit;
    }

    #endregion
  }
}
