/*
 * Converts between strings and fixed-length, zero-terminated byte fields in Encoding.Default,
 * reading them through a BinaryReader. Memset fills an array with one value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    static class CStringUtils
    {
        private static string DecodeCString(byte[] bytes, int offset, int maxlen)
        {
            // Counts bytes up to the first zero but at most maxlen - 1, so the last byte of the
            // field is never decoded. With maxlen 10 and no zero, 9 bytes are used.
            var trimLen = bytes.Skip(offset).TakeWhile((b, i) => b != 0 && i < maxlen-1).Count();
            var decoder = Encoding.Default.GetDecoder();
            var cc = new char[decoder.GetCharCount(bytes, offset, trimLen, true)];
            decoder.GetChars(bytes, offset, trimLen, cc, 0);
            return new string(cc);
        }
        public static string DecodeCString(BinaryReader reader, int fixedLen)
        {
            // ReadBytes may return fewer than fixedLen bytes at the end of the stream, and
            // decoding then stops at the end of the array.
            return DecodeCString(reader.ReadBytes(fixedLen), 0, fixedLen);
        }
        public static string DecodeCStringOrEmpty(BinaryReader reader, int fixedLen)
        {
            try
            {
                return DecodeCString(reader, fixedLen);
            }
            catch (DecoderFallbackException)
            {
                // Only a decoding failure becomes an empty string, and read errors still
                // propagate.
                return string.Empty;
            }
        }
        internal static byte[] EncodeCString(string value, int fixedlen)
        {
            var encoder = Encoding.Default.GetEncoder();
            var bytes = new byte[fixedlen];

            if (string.IsNullOrEmpty(value))
                return bytes;

            try
            {
                // The encoder throws ArgumentException when the encoded text does not fit in
                // fixedlen bytes, and that is reported as dgEINVARG.
                int bytesused = encoder.GetBytes(value.ToCharArray(), 0, value.Length, bytes, 0, true);
                // Writes the terminator after the text, or over the last byte when the text filled
                // the field. With fixedlen 8 and 8 bytes written, byte 7 becomes zero and 7 bytes
                // of text remain.
                bytes[Math.Min(fixedlen - 1, bytesused)] = 0;
                return bytes;
            }
            catch (ArgumentException e)
            {
                throw new dgException(dgErrorNumber.dgEINVARG, e);
            }
        }

        internal static void Memset<T>(this T[] array, T elem)
        {
            const int FirstElementIx = 0;
            const int NextElementIx = 1;

            int length = array.Length;

            if (length < 1)
                // There's nothing to do ....
                return;

            array[FirstElementIx] = elem;    // Write first element

            int movedElemCount;
            // Doubles the filled block on each pass. For length 10 the passes copy 1, 2 and 4
            // elements, leaving 8 filled, and the final copy adds the remaining 2.
            for (movedElemCount = NextElementIx; movedElemCount <= length / 2; movedElemCount *= 2)
            {
                // Copy (as many as ...) the elements to the end of the existing block
                Array.Copy(array, FirstElementIx, array, movedElemCount, movedElemCount);
            }

            Array.Copy(array, FirstElementIx, array, movedElemCount, length - movedElemCount);
        }
    }
}
