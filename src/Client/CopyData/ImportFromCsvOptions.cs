/*
 * Options for importing a CSV file into a member: delimiters, decimal point and whether to skip a
 * header line, on top of the general import options.
 */
using System.ComponentModel;

namespace CYRIVO.DataGate.Client.CopyData
{
    public class ImportFromCsvOptions : ImportOptions
    {
        /// <summary>
        /// Each shorter constructor adds one default and forwards: clear member true, use target
        /// connection true, skip first line false, text delimiter '"', field delimiter ',' and
        /// decimal point '.'.
        /// </summary>
        public ImportFromCsvOptions(IMember target, string source) : this(target, source, true) { }
        public ImportFromCsvOptions(IMember target, string source, bool bClearMember) : this(target, source, bClearMember, true) { }
        public ImportFromCsvOptions(IMember target, string source, bool bClearMember, bool bUseTargetConnection) : this(target, source, bClearMember, bUseTargetConnection, false, '"') { }
        public ImportFromCsvOptions(IMember target, string source, bool bClearMember, bool bUseTargetConnection, bool bSkipFirstLine) : this(target, source, bClearMember, bUseTargetConnection, bSkipFirstLine, '"') { }
        public ImportFromCsvOptions(IMember target, string source, bool bClearMember, bool bUseTargetConnection,
            bool bSkipFirstLine, char? textDelim) : this(target, source, bClearMember, bUseTargetConnection, bSkipFirstLine, textDelim, ',') { }
        public ImportFromCsvOptions(IMember target, string source, bool bClearMember, bool bUseTargetConnection,
            bool bSkipFirstLine, char? textDelim, char? fieldDelim) : this(target, source, bClearMember, bUseTargetConnection, bSkipFirstLine, textDelim, fieldDelim, '.') { }
        /// <summary>
        /// Only this constructor assigns the CSV settings; the target, source and flags go to
        /// ImportOptions.
        /// </summary>
        public ImportFromCsvOptions(IMember target, string source, bool bClearMember, bool bUseTargetConnection, bool bSkipFirstLine, char? textDelim, char? fieldDelim, char decimalPoint)
            : base(target, source, bClearMember, bUseTargetConnection)
        {
            TextDelimiter = textDelim;
            FieldDelimiter = fieldDelim;
            DecimalPoint = decimalPoint;
            SkipFirstLine = bSkipFirstLine;
        }
        /// <summary>
        /// The DefaultValue attributes repeat the constructor defaults for designers and
        /// serializers; they do not set the values themselves.
        /// </summary>
        [DefaultValue(false)] public bool SkipFirstLine { get; set; }
        /// <summary>
        /// A null delimiter is allowed and stands for no delimiter.
        /// </summary>
        [DefaultValue('"')] public char? TextDelimiter { get; set; }
        [DefaultValue(',')] public char? FieldDelimiter { get; set; }
        [DefaultValue('.')] public char DecimalPoint { get; set; }
    }
}
