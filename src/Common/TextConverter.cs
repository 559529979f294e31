/*
 * Wraps a single shared Encoding, set once to Encoding.Default in the static constructor, so every
 * conversion below sizes, encodes and decodes text with the same encoding; all members are static.
 */
using System.Text;

namespace CYRIVO.DataGate.Common
{
	class TextConverter
	{
		private static Encoding enc;

		private TextConverter()
		{
		}


		static TextConverter()
		{
			enc = Encoding.Default;
		}

		internal static Encoding Encoding { get { return enc; } }

		internal static int GetMaxCharCount(int cBytes)
		{
			return enc.GetMaxCharCount(cBytes);
		}

		internal static int GetMaxByteCount(int cChars)
		{
			return enc.GetMaxByteCount(cChars);
		}

		internal static int GetCharCount(byte[] src, int srcoff, int length)
		{
			return enc.GetCharCount(src, srcoff, length);
		}


		internal static int GetByteCount(char[] src, int srcoff, int length)
		{
			return enc.GetByteCount(src, srcoff, length);
		}

		internal static int GetByteCount(string src)
		{
			return enc.GetByteCount(src);
		}

		/// <summary>
		/// Takes the destination before the count, unlike Encoding.GetBytes, and reorders the
		/// arguments when forwarding; the GetBytes and GetChars overloads below do the same.
		/// </summary>
		internal static int GetBytes(char[] src, int srcoff, byte[] dst, int dstoff, int length)
		{
			return enc.GetBytes(src, srcoff, length, dst, dstoff);
		}

		internal static int GetBytes(string src, int srcoff, byte[] dst, int dstoff, int length)
		{
			return enc.GetBytes(src, srcoff, length, dst, dstoff);
		}

		internal static int GetChars(byte[] src, int srcoff, char[] dst, int dstoff, int length)
		{
			return enc.GetChars(src, srcoff, length, dst, dstoff);
		}

	}
}
