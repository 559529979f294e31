/*
 * Splits slash- or backslash-separated object paths into library, owner, file and member parts,
 * and treats text inside brackets or double quotes as opaque. It also converts names between
 * DataGate form and SQL Server form using the Dss dot-substitution setting and the source's
 * hashtag-prefix substitute. SplitSqlName does a one-level split at the last separator.
 * SplitSqlMemberPath, SplitSqlObjectPath and SplitSqlLibraryPath each use it to take off the last
 * segment, then pass the container on to the next level down.
 */
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using System;
using System.Linq;
using Dss = CYRIVO.DataGate.Client.Properties.Dss;

namespace CYRIVO.DataGate.ADO
{
    static class PathHelper
    {
        private const string FileSeparators = "\\/";
        public static void SplitSqlName(this string Path, out string Container, out string ObjectName)
        {
            // Doing the following will give correct results whether path is "i5lib']'DBLIB.APCATYPE"
            //                                  or "i5lib']'DBLIB]'APCATYPE"
            char[] pathChars = Path.ToCharArray();
            // Blanks the characters inside each bracketed or quoted segment of a copy, so
            // separators there are not taken as delimiters. A segment opened by '[' or '"' ends at
            // either ']' or '"'.
            for (int i = 0; i < pathChars.Length; ++i)
            {
                if (pathChars[i] == '[' || pathChars[i] == '"')
                {
                    ++i;
                    while (i < pathChars.Length)
                    {
                        if (pathChars[i] == ']' || pathChars[i] == '"')
                            break;
                        pathChars[i] = ' ';
                        ++i;
                    }
                }
            }

            int delimPos;
            // Set only when every character is a separator, or when the path is empty; such a path
            // yields no container.
            bool bContainerStartsWithFileSeparator = pathChars.All((c) => FileSeparators.ContainsOrdinal(c));
            {
                // Gives the index of the last separator outside blanked segments, or -1 when there
                // is none.
                delimPos = pathChars.Length - (pathChars.Reverse().TakeWhile((c) => !FileSeparators.ContainsOrdinal(c)).Count() + 1);
                // Reloads the original characters, so the names are cut from the unblanked text.
                // For example, LIB/[a/b] splits at index 3 into container LIB and object [a/b].
                pathChars = Path.ToCharArray();
                // Positions below 1 mean no separator or an empty container,
                // so the whole path is taken as the object name.
                if (bContainerStartsWithFileSeparator || delimPos < 1)
                    Container = string.Empty;
                else
                {
                    Container = new string(pathChars, 0, delimPos);
                    string temp = new string(pathChars, delimPos + 1, pathChars.Length - (delimPos + 1));
                    pathChars = temp.ToCharArray();
                }
            }
            // Use ONLY pathChars for ObjectName, because it has been modified for bracketed path elements....
            ObjectName = new string(pathChars).TrimEnd(null);   // To remove any trailing blanks ...
        }

        /// <summary>
        /// Takes the last segment as the member and the rest as library, owner and file. Any
        /// failure throws dgEmINVOBJNAME, so this never returns false.
        /// </summary>
        public static bool SplitSqlMemberPath(this string Path, out string Library, out string Owner, out string File, out string Member, string DefaultLib = "*libl", bool bUseOldSchemaSyntax = false)
        {
            string Container;
            Path.SplitSqlName(out Container, out Member);
            if (string.IsNullOrEmpty(Member) || !Container.SplitSqlObjectPath(out Library, out Owner, out File, DefaultLib, bUseOldSchemaSyntax))
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);

            return true;
        }
        public static bool SplitSqlObjectPath(this string Path, out string Library, out string Owner, out string Object, string DefaultLib = "*libl", bool bUseOldSchemaSyntax = false)
        {
            Library = Owner = Object = string.Empty;
            string Container;
            Path.SplitSqlName(out Container, out Object);

            // An empty last segment means there is no object name, and all outputs stay empty.
            if (string.IsNullOrEmpty(Object))
            {
                return false;
            }

            char modeSeparator = bUseOldSchemaSyntax ? '.' : ']';
            int ownerEnds = ClrStringHelpers.IndexOfOrdinal(Object, modeSeparator);
            // With the new syntax the owner is a leading bracketed part, so [dbo]T gives owner dbo
            // and object T. With the old syntax the owner is the text before the first dot, so
            // dbo.T gives the same result.
            if (ownerEnds == -1 || (!bUseOldSchemaSyntax && Object[0] != '['))
                Owner = string.Empty;
            else
            {
                Owner = Object.Substring(0 + (bUseOldSchemaSyntax ? 0 : 1), ownerEnds - (bUseOldSchemaSyntax ? 0 : 1));
                Object = Object.Substring(ownerEnds + 1);

                // Take care of case where Owner is UserProfile [must be qualified with library]
                int temp = ClrStringHelpers.IndexOfOrdinal(Owner, ':');
                // A colon in the owner gets a backslash inserted before it, so A:B becomes A\:B.
                if (temp != -1)
                {
                    var builder = new System.Text.StringBuilder(Owner.Substring(0, temp));
                    builder.Append('\\');
                    builder.Append(Owner.Substring(temp));
                    Owner = builder.ToString();
                }
            }

            // What remains of the path must be a single library segment, or the split fails.
            return Container.SplitSqlLibraryPath(out Library, DefaultLib);
        }
        public static bool SplitSqlLibraryPath(this string Path, out string Library, string defaultLib = "*libl")
        {
            string Container;
            // Leading and trailing separators are trimmed first, so /LIB/ gives LIB. Any separator
            // left means more than one level, and the method returns false.
            Path.Trim(FileSeparators.ToCharArray()).SplitSqlName(out Container, out Library);

            if (!string.IsNullOrEmpty(Container))
            {
                return false;
            }

            // An empty library takes defaultLib, which is *libl unless another value is given.
            if (string.IsNullOrEmpty(Library) && !string.IsNullOrEmpty(defaultLib))
                Library = defaultLib;

            return true;
        }

        public static string DgToSsName(this string dgname)
        {
            // Dots become the substitution character only when the new syntax is on and the
            // substitution is not a dot. With '_' as the substitution, A.B becomes A_B.
            if (Dss.Default.UseOldSchemaSyntax || Dss.Default.ObjectNameDotSubstitution == '.')
                return dgname;
            else
                return dgname?.Replace('.', Dss.Default.ObjectNameDotSubstitution);
        }
        public static string DgToSsFileName(this string dgname, SqlSource src)
        {
            string ssname = dgname.DgToSsName();
            // A leading '#' is replaced by the source's prefix substitute, when the source has
            // one.
            if (!string.IsNullOrEmpty(ssname) && src.TryGetHashtagPrefixSub(out string sub) && ssname.StartsWith("#", StringComparison.Ordinal))
                ssname = sub + ssname.Substring(1);
            return ssname;
        }

        public static string SsToDgName(this string ssname)
        {
            // Reverses DgToSsName: every substitution character turns back into a dot, including
            // any that were in the name to begin with.
            if (Dss.Default.UseOldSchemaSyntax || Dss.Default.ObjectNameDotSubstitution == '.')
                return ssname;
            else
                return ssname?.Replace(Dss.Default.ObjectNameDotSubstitution, '.');
        }
        public static string SsToDgFileName(this string ssname, SqlSource src)
        {
            string dgname = ssname.SsToDgName();
            // The prefix substitute is matched case-insensitively and turned back into '#'.
            if (src.TryGetHashtagPrefixSub(out string sub) && dgname.StartsWith(sub, StringComparison.OrdinalIgnoreCase))
                dgname = "#" + dgname.Substring(sub.Length);
            return dgname;
        }

        public static string Bracketed(this string name)
        {
            // A null or empty name gives an empty quoted identifier, and a name already in double
            // quotes is kept as it is.
            if (string.IsNullOrEmpty(name))
                return "\"\"";
            else if (name[0] == '"')
                return name;

            var tempName = name;
            // A bracketed name loses its first and last characters before quoting, so [A] becomes
            // "A".
            if (name[0] == '[')
                tempName = name.Substring(1, name.Length - 2);
            var builder = new System.Text.StringBuilder(tempName.Length + 2);
            builder.Append('"');
            builder.Append(tempName);
            builder.Append('"');
            return builder.ToString();
        }

        public static string Unbracketed(this string name)
        {
            // Drops the first and last characters when the name opens with '[' or '"', without
            // checking the closing character.
            if (name.StartsWith("[", StringComparison.Ordinal) || name.StartsWith("\"", StringComparison.Ordinal))
                return name.Substring(1, name.Length - 2);
            else
                return name;
        }
    }
}
