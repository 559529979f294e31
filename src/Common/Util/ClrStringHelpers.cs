/*
 * String helpers that name the comparison they use (ordinal, invariant or current culture), so
 * callers never fall back to the culture-sensitive defaults. Callable as static methods or as
 * extension methods.
 */
using System;

namespace CYRIVO.DataGate.Common.Util
{
	internal static class ClrStringHelpers
	{
		public static int GetHashCodeOrdinal(this string s)
		{
			// Hashing goes through the same comparer as ordinal equality, so strings that are
			// equal ordinally always hash alike.
			return StringComparer.Ordinal.GetHashCode(s);
		}

		public static int GetHashCodeOrdinalIgnoreCase(this string s)
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(s);
		}

		public static int GetHashCodeCurrentCultureIgnoreCase(this string s)
		{
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(s);
		}

		public static int IndexOfOrdinal(this string s, char value)
		{
			// IndexOf with a char compares ordinally already, and this method only names that.
			return s.IndexOf(value);
		}

		public static bool ContainsOrdinal(this string s, char value)
		{
			return s.IndexOf(value) >= 0;
		}

		public static bool ContainsOrdinalIgnoreCase(this string s, string value)
		{
			return s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static bool ContainsInvariantIgnoreCase(this string s, string value)
		{
			// The invariant culture still applies linguistic rules, unlike the ordinal variants
			// above.
			return s.IndexOf(value, StringComparison.InvariantCultureIgnoreCase) >= 0;
		}

		public static string ReplaceOrdinal(this string s, string oldValue, string newValue)
		{
			// string.Replace compares ordinally.
			return s.Replace(oldValue, newValue);
		}

		public static string ReplaceOrdinalIgnoreCase(this string s, string oldValue, string newValue)
		{
			int pos = s.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
			// With no match the input instance itself is returned, and nothing is allocated.
			if (pos < 0)
				return s;
			var sb = new System.Text.StringBuilder(s.Length);
			int start = 0;
			while (pos >= 0)
			{
				sb.Append(s, start, pos - start).Append(newValue);
				// The search resumes after each match, so text that has been replaced is never
				// scanned again. For example, "aAa" with old "a" and new "b" matches at 0, 1 and 2
				// and gives "bbb".
				start = pos + oldValue.Length;
				pos = s.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
			}
			// Appends whatever follows the last match, which may be nothing.
			return sb.Append(s, start, s.Length - start).ToString();
		}
	}
}
