using System;

namespace CYRIVO.DataGate.Common
{
   /// <summary>
   ///   This class contains methods that aid in the process of extracting 
   ///   <see cref="System.Decimal"/> values from records using the format information
   ///   stored in a <see cref="FormatDW"/> object.
   /// </summary>
   sealed internal class DecimalConverterUtil {

      private static DecNumZPRep defaultZPRep = new DecNumZPRep(ZPRepDefaultCode);

      public const int MaxIntegrals = 31;
      public const int MaxDecimals = 9;

      internal static int ZPRepDefaultCode { get { return 0x2880CD37; } }

      internal static DecNumZPRep DefaultZPRep { get { return defaultZPRep; } }

      #region DecimalConverterUtil

      #region helper functions

      private static int DecScale(decimal decnum) {
         int[] parts = Decimal.GetBits(decnum);
         return (parts[3] >> 16) & 0xff;
      }

      private static char[] DecDigits(decimal decnum) {
         int[] parts = Decimal.GetBits(decnum);
         parts[3] &= ~unchecked((int)0x80ff0000);     // clear out scaling data and sign.
         return new decimal(parts).ToString().ToCharArray();
      }

      private static bool DecIsNeg(decimal decnum) {
         int[] parts = Decimal.GetBits(decnum);
         return (parts[3] & 0x80000000) == 0x80000000;
      }

      #endregion helper functions


      // ================== decimal convert basics

      /// <summary>
      /// C# decimal values are limited to representing 29 decimal digits. A numeric field of
      /// n integrals can hold a larger value than this, ostensibly up to 31+ decimal digits.
      ///
      /// The question becomes, can we change the C# signed integer interpretation of two's
      /// complement bits to be the same as a field's unsigned integer zoned/packed nybbles?
      ///	3 serious disadvantages:
      ///	  (1) the code would just be plain incomprehensible
      ///	  (2) it would be limited to binary (2-state) representations
      /// (3) we are assuming nothing about the specific decimal binary representation in use.
      ///
      /// SO the method that we have used here is to stick with BCD nybbles and use C# decimal
      /// math functions to convert between C#'s binary-coded-decimal and an array of bytes
      /// </summary>

      #region decimal conversion

     internal static decimal GetDecimal(int fieldtype,
                                                    byte[] b,
                                                    int offset,
                                                    int cIntegralsAvail,
                                                    int cDecimalsAvail) {
         return GetDecimal(fieldtype, b, offset,cIntegralsAvail, cDecimalsAvail, defaultZPRep);
      }

      // returns the Value of a field with a field type of zoned or packed
      internal static decimal GetDecimal(int fieldtype,
                                                    byte[] b,
                                                    int offset,
                                                    int cIntegralsAvail,
                                                    int cDecimalsAvail,
                                                    DecNumZPRep zPRep) {

         DataTypes dt = (DataTypes)fieldtype;
         switch (dt) {
            case DataTypes.Packed:
               return GetDecimalFromPacked(b, offset, cIntegralsAvail, cDecimalsAvail, zPRep);
            case DataTypes.Zoned:
               return GetDecimalFromZoned(b, offset, cIntegralsAvail, cDecimalsAvail, zPRep);
            default:
               throw new ArgumentException("can only convert packed or zoned");
         }
      }

      private static decimal GetDecimalFromZoned(byte[] b,
                                                int offset,
                                                int cIntegralsAvail,
                                                int cDecimalsAvail,
                                                DecNumZPRep zPRep) {

         if (offset < 0)
            throw new IndexOutOfRangeException(offset.ToString());

         char[] chars;
         int precision = cIntegralsAvail + cDecimalsAvail + 1;                     // convert each digit to a char
         int charsIndex = 0;
         if (zPRep.IsNegativePacked((byte)((((int)(b[offset + precision - 2]) & 0xff) >> 4)))) {
            chars = new char[precision + 1];
            chars[charsIndex++] = '-';
         } else {
            chars = new char[precision];
         }
         while (charsIndex < chars.Length) {
            if ((chars.Length - (charsIndex + 1)) == cDecimalsAvail)
               chars[charsIndex] = '.';
            else {
               int sz = (int)(b[offset]) & 0x0f;
               if (sz > 9)                                         // a nibble > 9 is invalid
                  throw new System.FormatException((offset - 1).ToString());
               chars[charsIndex] = (char)(sz + 48);
               ++offset;
            }
            ++charsIndex;
         }
         return System.Decimal.Parse(new String(chars));
      }

      private static decimal GetDecimalFromPacked(byte[] b,
                                                 int offset,
                                                 int cIntegralsAvail,
                                                 int cDecimalsAvail,
                                                 DecNumZPRep zPRep) {

         int precision = cIntegralsAvail + cDecimalsAvail;
         if ((precision % 2) == 0)
            ++precision;                                                  // packed form always has an odd number of nybbles
         int nbytes = precision / 2 + 1;
         if (offset < 0)
            throw new IndexOutOfRangeException(offset.ToString());
         int charsIndex = 0;
         char[] chars;
         if (zPRep.IsNegativePacked((byte)(((int)(b[offset + nbytes - 1]) & 0x0f)))) {
            chars = new char[precision + 2];                              // add an extra char for '-' and '.'
            chars[charsIndex++] = '-';
         } else {
            chars = new char[precision + 1];                              // add an extra char for '.'
         }
         for (; charsIndex < (chars.Length - 2); ) {
            int sz = (int)(b[offset] & 0xf0) >> 4;
            if (sz > 9)                                                  // a nibble > 9 is invalid
               throw new System.FormatException(offset.ToString());
            chars[charsIndex++] = (char)(sz + 48);

            sz = ((int)(b[offset++]) & 0x0f);
            if (sz > 9)                                                  // a nibble > 9 is invalid
               throw new System.FormatException((offset - 1).ToString());
            chars[charsIndex++] = (char)(sz + 48);

         }
         int nybble = ((int)(b[offset]) & 0xf0) >> 4;
         if (nybble > 9)                                           // a nibble > 9 is invalid
            throw new System.FormatException(offset.ToString());
         chars[charsIndex++] = (char)(nybble + 48);

         for (charsIndex = 0; charsIndex < cDecimalsAvail; ++charsIndex) {
            int theEndIndex = chars.Length - 1 - charsIndex;
            chars[theEndIndex] = chars[theEndIndex - 1];
         }

         chars[chars.Length - (cDecimalsAvail + 1)] = '.';
         return System.Decimal.Parse(new String(chars));
      }

      //  ==============================     to native (zoned, packed)

      internal static void GetZoned(decimal decnum, 
                                                byte[] b,
                                                int offset,
                                                int cIntegralsAvail,
                                                int cDecimalsAvail) {
         GetZoned(decnum, b, offset, cIntegralsAvail, cDecimalsAvail, defaultZPRep);
      }

      internal static void GetZoned(decimal decnum,
                                       byte[] b,
                                       int offset,
                                       int cIntegralsAvail,
                                       int cDecimalsAvail,
                                       DecNumZPRep zPRep) {
         // second overload including zoned/packed representation

         if (cIntegralsAvail > MaxIntegrals || cDecimalsAvail > MaxDecimals)
            throw new FormatException("dgDecimalConverterUtil.getPacked integral/decimal range error");

         if (DecScale(decnum) > cDecimalsAvail)
            throw new ArgumentException("scale of decnum too big");

         char[] chars1 = (new String(DecDigits(decnum)) + new String('0', cDecimalsAvail - DecScale(decnum))).ToCharArray();
         int precision = cIntegralsAvail + cDecimalsAvail;                        // precision of the number overall
         if (chars1.Length > precision)
            throw new ArgumentException("precision of decnum too big");

         for (int j = 0; j < (precision - chars1.Length); ++j)
            b[offset++] = (byte)0x30;
         int i; 
         for (i = 0; i < (chars1.Length - 1); ++i) {
            b[offset] = (byte)(chars1[i] & 0x3f);
            ++offset;
         }
         b[offset] = (byte)((chars1[i] & 0x0f) | (DecIsNeg(decnum) ? zPRep.NegZone : zPRep.PosZone));
      }

      internal static void GetPacked(decimal decnum, 
                                                byte[] b, 
                                                int offset,
                                                int cIntegralsAvail,
                                                int cDecimalsAvail) {
         GetPacked(decnum, b, offset, cIntegralsAvail, cDecimalsAvail, defaultZPRep);
      }
      
      internal static void GetPacked(decimal decnum, 
                                       byte[] b,
                                       int offset,
                                       int cIntegralsAvail,
                                       int cDecimalsAvail,
                                       DecNumZPRep zPRep) {

         if (cIntegralsAvail > MaxIntegrals || cDecimalsAvail > MaxDecimals)
            throw new FormatException("dgDecimalConverterUtil.getPacked integral/decimal range error");

         int precision = cIntegralsAvail + cDecimalsAvail;                        // precision of the number overall

         if (DecScale(decnum) > cDecimalsAvail)
            throw new ArgumentException("decnum scale too big for packed");

         char[] chars = (new String(DecDigits(decnum)) + new String('0', cDecimalsAvail - DecScale(decnum))).ToCharArray();
         if (chars.Length > precision)
            throw new ArgumentException("decnum precision too big for packed");
         
         int nZerosToAppend = (precision - chars.Length);
         int nBytesToPad = nZerosToAppend + ((precision % 2 != 0) ? 0 : 1);

         int ch;
         for (ch = 0; ch < nBytesToPad - 1; ch += 2)
            b[offset++] = (byte)0;

         ch = 0;
         if (nBytesToPad % 2 == 1)
            b[offset++] = (byte)((chars[ch++] & 0x0f) << 0);
         for (; ch < (chars.Length - 1); ) {
            int nybble1 = (chars[ch++] & 0x0f) << 4;
            int nybble2 = (chars[ch++] & 0x0f);
            b[offset++] = (byte)(nybble1 + nybble2);
         }

         int nybble3 = (chars[ch++] & 0x0f) << 4;
         b[offset++] = (byte)(nybble3 + (DecIsNeg(decnum) ? zPRep.NegPacked : zPRep.PosPacked));
      }

      #endregion decimal conversion

      #endregion DecimalConverterUtil

   }
}
