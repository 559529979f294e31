/*
 * The password scramble of legacy profiles and of peers below ProtoLevel.Ver39. Both forms are
 * their own inverse: the call that scrambles a text also unscrambles it, and the result has the
 * same length as the input. Printable ASCII characters (0x20 to 0x7E) are reflected within that
 * range around a position-dependent point, so a scrambled text stays printable ASCII and survives
 * a round trip through Encoding.Default; other characters pass unchanged. Cider2 does the same,
 * keyed by a text (the database name), over a null-terminated byte buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CYRIVO.DataGate.Common
{
	internal static class Apples
	{
		private const int First = 0x20;
		private const int Span = 0x7F - First;	// 95 printable characters

		private static char Reflect(char ch, int point)
		{
			int x = ch - First;
			if (x < 0 || x >= Span)
				return ch;
			int y = (point - x) % Span;
			if (y < 0)
				y += Span;
			return (char)(y + First);
		}

		private static int Point(int position)
		{
			return (position * 37 + 11) % Span;
		}

		private static int Point(int position, char[] key)
		{
			if (key == null || key.Length == 0)
				return Point(position);
			return (key[position % key.Length] + position * 37 + 11) % Span;
		}

		private static void Put(SecureString dest, int index, char ch)
		{
			while (dest.Length < index)
				dest.AppendChar('\0');
			if (index < dest.Length)
				dest.SetAt(index, ch);
			else
				dest.AppendChar(ch);
		}

		/// <summary>
		/// Writes the first length characters of src, scrambled (or unscrambled), to dest from its
		/// start, growing dest as needed.
		/// </summary>
		public static void Cider(SecureString dest, SecureString src, int length)
		{
			if (dest == null) throw new ArgumentNullException(nameof(dest));
			if (src == null) throw new ArgumentNullException(nameof(src));
			if (length < 0 || length > src.Length) throw new ArgumentOutOfRangeException(nameof(length));

			IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(src);
			try
			{
				for (int i = 0; i < length; i++)
				{
					char ch = (char)Marshal.ReadInt16(p, i * 2);
					Put(dest, i, Reflect(ch, Point(i)));
				}
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(p);
			}
		}

		/// <summary>
		/// Writes the first length characters of src, scrambled (or unscrambled), to dest.
		/// </summary>
		public static void Cider(char[] dest, char[] src, int length)
		{
			if (dest == null) throw new ArgumentNullException(nameof(dest));
			if (src == null) throw new ArgumentNullException(nameof(src));
			if (length < 0 || length > src.Length || length > dest.Length) throw new ArgumentOutOfRangeException(nameof(length));

			for (int i = 0; i < length; i++)
				dest[i] = Reflect(src[i], Point(i));
		}

		/// <summary>
		/// Scrambles (or unscrambles) up to count bytes of src, keyed by key, into characters of
		/// dest from destOffset on. Stops at a null byte. Returns the number of characters written.
		/// </summary>
		public static int Cider2(SecureString dest, int destOffset, byte[] src, int srcOffset, int count, char[] key)
		{
			if (dest == null) throw new ArgumentNullException(nameof(dest));
			if (src == null) throw new ArgumentNullException(nameof(src));
			if (destOffset < 0) throw new ArgumentOutOfRangeException(nameof(destOffset));
			if (srcOffset < 0 || count < 0 || srcOffset + count > src.Length) throw new ArgumentOutOfRangeException(nameof(count));

			int i = 0;
			for (; i < count; i++)
			{
				byte b = src[srcOffset + i];
				if (b == 0)
					break;
				Put(dest, destOffset + i, Reflect((char)b, Point(i, key)));
			}
			return i;
		}
	}
}
