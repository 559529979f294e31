using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CYRIVO.DataGate.Common {
	/// <summary>
	/// Utility File and Directory Path manipulation methods
	/// </summary>
    internal static class PathUtil {
        /// <summary>
        /// Gets the file path separators.
        /// </summary>
        /// <value>The file path separators.</value>
        internal static char[] FileSeparators { get; } = new char[] { '\\', '/' };

        #region PathName functions

        /// <summary>
        /// Split input pathname into "container" and "base name" fragments.
        /// </summary>
        /// <param name="pathName">input pathname</param>
        /// <param name="container">directory container e.g. c:\mystuff\ - returned as empty string if pathName does not contain any "\"</param>
        /// <param name="baseName">base name e.g. foo.c)</param>
        internal static void SplitName(string pathName, out StringBuilder container, out StringBuilder baseName) {
            // The separator run is discarded by this overload.
            string separatorFound;
			SplitName(pathName, out container, out baseName, out separatorFound);
		}

		/// <summary>
		/// Split input pathname into "container", "base name" and "path separators actually found" fragments.
		/// </summary>
		/// <param name="pathName">The path name.</param>
		/// <param name="container">The container.</param>
		/// <param name="baseName">Name of the base.</param>
		/// <param name="separatorString">Type of the path separator found in input pathname ("\" or "/").</param>
		internal static void SplitName(string pathName, out StringBuilder container, out StringBuilder baseName, out string separatorString) {
            separatorString = string.Empty;
            container = new StringBuilder();
            baseName = new StringBuilder();

            // Meant to drop a leading double separator, as in a UNC name; IndexOfAny from index 1
            // never gives 0, so the name is kept whole and the container stays a prefix of it.
            if (pathName.Length > 1 && pathName.IndexOfAny(FileSeparators, 0, 1) == 0 && pathName.IndexOfAny(FileSeparators, 1, 1) == 0) {
                pathName = pathName.Substring(2);
            }

            // Either '\' or '/' counts, so mixed separators split at the rightmost of either kind.
            int sepIx = pathName.LastIndexOfAny(FileSeparators);
            // With no separator the whole input is the base name and both container and
            // separatorString stay empty.
            if (sepIx < 0) {
                baseName.Append(pathName);
                return;
            }

            baseName.Append(pathName, sepIx + 1, pathName.Length - (sepIx + 1));

            // Walk back over a run of adjacent separators so that "a\\\b" yields container "a",
            // separator "\\\" and base name "b".
            int startOfSep = sepIx;
            // Both '\' and '/' count as separators.
            while (startOfSep > 0 && pathName.IndexOfAny(FileSeparators, startOfSep - 1, 1) == startOfSep - 1) {
                startOfSep--;
            }
            separatorString = pathName.Substring(startOfSep, sepIx - startOfSep + 1);

            // The container excludes the separator run; for "c:\dir\foo.c" it is "c:\dir".
            container.Append(pathName, 0, startOfSep);
        }

        /// <summary>
        /// Trims the path separators from the input passed.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        internal static string TrimSeparators(string input) {
            return input.Trim(FileSeparators);
        }

        /// <summary>
        /// Trims the end path separators.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        internal static string TrimEndSeparators(string input) {
            return input.TrimEnd(FileSeparators);
        }

        /// <summary>
        /// The trailing separator is dropped once at the end; with compress on, empty items add
        /// nothing, so ["a","","b"] gives "a/b", and with compress off it gives "a//b".
        /// </summary>
        private static string AsSeparatedValuesImpl(IEnumerable<string> This, string separator, bool compress) {
            bool hasTrailingSeparator = false;
            return This.Aggregate(new StringBuilder(), (sb, t) => {
                // Anything already appended ends with a separator, so the state carries over skipped items.
                hasTrailingSeparator = sb.Length > 0;
                if (t.Any()) {
					sb.Append(t);
                    sb.Append(separator);
                    hasTrailingSeparator = true;
				} else {
                    if (!compress) {
						sb.Append(separator);
                        hasTrailingSeparator = true;
					}
                }
                return sb; }, sb => {
                    // An empty input, or one made only of empty items with compress on, yields an
                    // empty string.
                    if (hasTrailingSeparator) {
                        sb.Length -= separator.Length;
                    }
                    return sb.ToString();
                });
        }

        /// <summary>
        /// Build a joined string of component paths delimited by DirectorySeparatorChar
        /// - Optionally ignore any empty strings in the collection
        /// </summary>
        /// <param name="This"></param>
        /// <param name="separator"></param>
        /// <param name="compress">skip empty values (compress) defaults to true</param>
        /// <returns></returns>
        internal static string AsSeparatedValues(this IEnumerable<string> This, string separator, bool compress = true) {
            return AsSeparatedValuesImpl(This, separator, compress);
        }

        /// <summary>
        /// Same as the string overload with a one-character separator.
        /// </summary>
        internal static string AsSeparatedValues(this IEnumerable<string> This, char separator, bool compress = true) {
            return AsSeparatedValuesImpl(This, separator.ToString(), compress);
        }
        #endregion
    }
}
