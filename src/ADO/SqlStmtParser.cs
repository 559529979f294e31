/*
 * Prepares the SELECT statement of an SQL logical file for use as the body of CREATE VIEW.
 */
using System;
using System.Text;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal static class SqlStmtParser
    {
        /// <summary>
        /// Returns the statement ready to follow "Create View [x] AS ". Trailing semicolons are
        /// dropped. A view may not keep an ORDER BY of its own: a keyed file takes its order from
        /// its access path, so the ORDER BY is removed; a file without keys keeps it under
        /// TOP 100 PERCENT, which SQL Server accepts in a view.
        /// </summary>
        public static string ParseStatement(string sqlSelect, bool hasKeys)
        {
            if (string.IsNullOrWhiteSpace(sqlSelect))
                throw new dgException(dgErrorNumber.dgEqINVUSRSQLSYN);

            string statement = sqlSelect.Trim().TrimEnd(';', ' ', '\t', '\r', '\n');

            int orderBy = FindTopLevelOrderBy(statement);
            if (orderBy < 0)
                return statement;

            if (hasKeys)
                return statement.Substring(0, orderBy).TrimEnd();

            int selectEnd = FindKeywordEnd(statement, 0, "SELECT");
            if (selectEnd < 0)
                return statement;
            int afterDistinct = FindKeywordEnd(statement, selectEnd, "DISTINCT");
            if (afterDistinct >= 0)
                selectEnd = afterDistinct;
            // An existing TOP already makes the ORDER BY legal.
            if (FindKeywordEnd(statement, selectEnd, "TOP") >= 0)
                return statement;

            return new StringBuilder(statement.Substring(0, selectEnd))
                .Append(" TOP 100 PERCENT")
                .Append(statement.Substring(selectEnd))
                .ToString();
        }

        /// <summary>
        /// The position of the last ORDER BY that is outside parentheses, literals, quoted names
        /// and comments, or -1.
        /// </summary>
        private static int FindTopLevelOrderBy(string s)
        {
            int depth = 0;
            int found = -1;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\'':
                    case '"':
                        i = SkipTo(s, i + 1, c);
                        continue;
                    case '[':
                        i = SkipTo(s, i + 1, ']');
                        continue;
                    case '(':
                        depth++;
                        continue;
                    case ')':
                        depth--;
                        continue;
                    case '-':
                        if (i + 1 < s.Length && s[i + 1] == '-')
                        {
                            int eol = s.IndexOf('\n', i);
                            i = eol < 0 ? s.Length : eol;
                        }
                        continue;
                    case '/':
                        if (i + 1 < s.Length && s[i + 1] == '*')
                        {
                            int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                            i = end < 0 ? s.Length : end + 1;
                        }
                        continue;
                }

                if (depth == 0 && (c == 'o' || c == 'O') && IsWordStart(s, i))
                {
                    int orderEnd = FindKeywordEnd(s, i, "ORDER");
                    if (orderEnd >= 0 && FindKeywordEnd(s, orderEnd, "BY") >= 0)
                        found = i;
                }
            }
            return found;
        }

        /// <summary>
        /// The index of the closing character (a doubled one is part of the text), or the end of
        /// the string.
        /// </summary>
        private static int SkipTo(string s, int i, char close)
        {
            for (; i < s.Length; i++)
            {
                if (s[i] != close)
                    continue;
                if (i + 1 < s.Length && s[i + 1] == close)
                {
                    i++;
                    continue;
                }
                return i;
            }
            return s.Length;
        }

        private static bool IsWordStart(string s, int i)
        {
            return i == 0 || !(char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_' || s[i - 1] == '@' || s[i - 1] == '#');
        }

        /// <summary>
        /// When the next word after position i (past white space) is the keyword, returns the
        /// position just after it; otherwise -1.
        /// </summary>
        private static int FindKeywordEnd(string s, int i, string keyword)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
            if (i + keyword.Length > s.Length
                || string.Compare(s, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return -1;
            int end = i + keyword.Length;
            if (end < s.Length && (char.IsLetterOrDigit(s[end]) || s[end] == '_'))
                return -1;
            return end;
        }
    }
}
