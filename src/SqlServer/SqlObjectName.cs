/*
 * Splits a dotted SQL Server object name into up to four parts, each optionally quoted with
 * brackets, double quotes or single quotes. ParseInternal picks the closing delimiter from each
 * part's first character and lets NextID read up to it. It then right-aligns the parts so the last
 * one read becomes Object. Parse throws on a malformed quoted part, while TryParse returns false
 * with an all-null instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ErrorMessages = CYRIVO.DataGate.Client.Properties.MiscMessages;

namespace CYRIVO.DataGate.SqlServer
{
    public class SqlObjectName
    {
        #region static
        /// <summary>
        /// Reads one identifier from offset up to terminator, leaving offset past it and past a
        /// following dot. A backslash keeps both itself and the next character, so a\.b stays one
        /// part, a\.b. For a quoted part, the closing delimiter must be followed by a dot or by the
        /// end of input.
        /// </summary>
        static bool NextID(string input, int length, char terminator, bool bThrowOnError, ref int offset, out string output)
        {
            var value = new StringBuilder();
            while (offset < length && input[offset] != terminator)
            {
                if (input[offset] == '\\' && offset + 1 < length) { value.Append(input[offset++]); }

                value.Append(input[offset++]);
            }

            if (offset < length)
            {
                ++offset;
                // For [db].[t], after the ] at index 3 the dot at index 4 is consumed, which
                // leaves offset 5 on the next [.
                if (offset < length && terminator != '.')
                {
                    if (input[offset] != '.')
                    {
                        if (bThrowOnError)
                            throw new ArgumentException(ErrorMessages.SqlObjectName_InvalidQuotedId, "input");
                        output = value.ToString();
                        return false;
                    }
                    ++offset;
                }
            }
            output = value.ToString();
            return true;
        }

        static bool ParseInternal(string input, bool bThrowOnError, out SqlObjectName returnVal)
        {
            var parts = new List<string>(4);
            int offset = 0;

            // Stops after four parts, so any further text is not read; an empty input yields no
            // parts.
            while (offset < input.Length && parts.Count < 4)
            {
                char delimiterChar;
                string output;

                switch (input[offset])
                {
                    case '"':
                    case '\'':
                        delimiterChar = input[offset];
                        ++offset;
                        break;

                    case '[':
                        delimiterChar = ']';
                        ++offset;
                        break;

                    default:
                        delimiterChar = '.';
                        break;
                }

                if (!NextID(input, input.Length, delimiterChar, bThrowOnError, ref offset, out output))
                {
                    returnVal = new SqlObjectName();
                    return false;
                }
                parts.Add(output);
            }

            // dbo.t gives [dbo, t], padded to [null, null, dbo, t], so Owner is dbo and Object is
            // t.
            while (parts.Count < 4) { parts.Insert(0, null); }

            returnVal = new SqlObjectName(parts[0], parts[1], parts[2], parts[3]);
            return true;
        }

        public static SqlObjectName Parse(string input)
        {
            if (input == null) { throw new ArgumentNullException("input"); }

            SqlObjectName returnVal;
            // With bThrowOnError true, a malformed part throws instead of returning false.
            ParseInternal(input, true, out returnVal);
            return returnVal;
        }

        public static bool TryParse(string input, out SqlObjectName output)
        {
            if (input == null) { throw new ArgumentNullException("input"); }

            return ParseInternal(input, false, out output);
        }
        #endregion // static

        #region ctor
        /// <summary>
        /// Used as the empty result of a failed TryParse; all four properties are null.
        /// </summary>
        SqlObjectName() : this(null) { }
        public SqlObjectName(string name) : this(null, name) { }
        public SqlObjectName(string owner, string name) : this(null, owner, name) { }
        public SqlObjectName(string database, string owner, string name) : this(null, database, owner, name) { }
        public SqlObjectName(string server, string database, string owner, string name)
        {
            Server = server;
            Database = database;
            Owner = owner;
            Object = name;
        }
        #endregion // ctor

        public string Server { get; private set; }
        public string Database { get; private set; }
        public string Owner { get; private set; }
        public string Object { get; private set; }
    }
}
