using System;
using System.Data.Common;
using System.Linq;
using CYRIVO.DataGate.Common;
using System.Globalization;
using System.Collections.Generic;

namespace CYRIVO.DataGate.Client.CopyData
{
#region Class: LogMessageEventArgs
    /// <summary>
    /// Provides data for the LogMessage event.
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the log message.
        /// </summary>
        /// <value>The log message.</value>
        public string Message { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogMessageEventArgs"/> class.
        /// </summary>
        /// <param name="message">The log message.</param>
        public LogMessageEventArgs(string message)
        {
            // Message is stored as given, and null is allowed.
            this.Message = message;
        }
    }
#endregion
#region Class: CopyLogicalParms
    /// <summary>
    /// Provides a strongtyped access of the CopyLogical call's paramlist.
    ///  N.B. The positional encounting of this class is crucial to the whole copying mechanism. Take great care
    /// if you add or delete fields.
    /// </summary>
    public class CopyLogicalParms
    {
        /// <summary>
        /// The source database path
        /// </summary>
        public readonly string sourceDb = null;
        /// <summary>
        /// The source file name
        /// </summary>
        public readonly string sourceFile = null;
        /// <summary>
        /// The source member name
        /// </summary>
        public readonly string sourceMember = "*FIRST";
        /// <summary>
        /// The target database path
        /// </summary>
        public readonly string targetDb = null;
        /// <summary>
        /// The target file name
        /// </summary>
        public readonly string targetFile = null;
        /// <summary>
        /// The target member name
        /// </summary>
        public readonly string targetMember = "*SAME";
        /// <summary>
        /// Replace file flag: if true replace file instead of appending data
        /// </summary>
        public readonly bool replaceFile = false;
        /// <summary>
        /// Create library flag: if true create the librry if it does not exist
        /// </summary>
        public readonly bool createLib = false;
        /// <summary>
        /// Initializes a new instance of the <see cref="CopyLogicalParms"/> class.
        /// </summary>
        /// <param name="parms">The parms.</param>
        public CopyLogicalParms(params string[] parms)
        {
            // A null or empty list leaves every field at its default, such as sourceMember
            // "*FIRST" and targetMember "*SAME".
            if (null != parms && 0 != parms.Length)
            {
                // Arguments come in option/value pairs, so the index advances by two. Skipping a
                // bad option still consumes its value slot and keeps the pairs aligned.
                for (int i = 0; i < parms.Length; i += 2)
                {
                    Option s;
                    try
                    {
                        // Drops the first character, the leading "-", and matches the rest
                        // case-sensitively. "-sd" maps to Option.sd. An empty string makes
                        // Substring throw, which is caught below. Numeric text also parses as an
                        // enum value.
                        s = (Option)Enum.Parse(typeof(Option), parms[i].Substring(1));
                    }
                    catch (Exception e) when (e is ArgumentNullException || e is ArgumentException || e is OverflowException || e is ArgumentOutOfRangeException)
                    {
                        // Unrecognised options are skipped silently rather than failing the whole
                        // list.
                        continue;
                    }
                    string value = string.Empty;
                    // A trailing option with no value gets an empty string.
                    if (i + 1 < parms.Length)
                        value = parms[i + 1];
                    // Option.c parses but has no case, so its value is ignored. Repeating an
                    // option means the last value wins.
                    switch (s)
                    {
                        case Option.sd: sourceDb = value; break;
                        case Option.sf: sourceFile = value; break;
                        case Option.sm: sourceMember = value; break;
                        case Option.dd: targetDb = value; break;
                        case Option.df: targetFile = value; break;
                        case Option.dm: targetMember = value; break;
                        // Only "true" or "false", in any case, change the flag. Anything else
                        // keeps the default false.
                        case Option.r: if (bool.TryParse(value, out bool isReplaceFile)) this.replaceFile = isReplaceFile; break;
                        case Option.cl: if (bool.TryParse(value, out bool iscreateLib)) this.createLib = iscreateLib; break;
                    }
                }
            }
        }
        /// <summary>
        /// converter to transform a dictionary of option vs. value to a string-array
        /// at this moment a value of null will be ommitted
        /// </summary>
        private static readonly Converter<IDictionary<Option, object>, string[]> s_dict2Strs = (source) =>
          {
              // Entries with a null value are dropped entirely, so the matching field keeps its
              // default.
              var parms = new List<string>();
              foreach (var pair in source)
              {
                  if (pair.Value != null)
                  {
                      // Builds the "-name" form the string constructor expects. {sd:"A", r:true}
                      // becomes ["-sd","A","-r","True"], and "True" passes bool.TryParse.
                      parms.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "-{0}", pair.Key.ToString()));
                      // Values go through ToString, so non-string values must render in a form the
                      // parser accepts.
                      parms.Add(pair.Value.ToString());
                  }
              }
              return parms.ToArray();
          };
        /// <summary>
        /// Initializes a new instance of the <see cref="CopyLogicalParms"/> class.
        /// </summary>
        /// <param name="args">List of optional field getting the flag values.</param>
        public CopyLogicalParms(IDictionary<Option, object> args) : this(s_dict2Strs(args))
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="CopyLogicalParms"/> class.
        /// </summary>
        public CopyLogicalParms()
        {
        }

        /// <summary>
        /// Option combinations. Meant to copy the names as closely as possible to the native AS/400 file copy command options.
        /// </summary>
        public enum Option
        {
            /// <summary>
            /// -sd source database
            /// </summary>
            sd,
            /// <summary>
            /// -dd target database
            /// </summary>
            dd,
            /// <summary>
            /// -sf source file
            /// </summary>
            sf,
            /// <summary>
            /// -df target file
            /// </summary>
            df,
            /// <summary>
            /// -sm source member
            /// </summary>
            sm,
            /// <summary>
            /// -dm target member
            /// </summary>
            dm,
            /// <summary>
            /// -r replace file
            /// </summary>
            r,
            /// <summary>
            /// -cl create library if it does not exist
            /// </summary>
            cl,
            /// <summary>
            /// -c command timeout
            /// </summary>
            c,
        }
        #endregion
    }
}
