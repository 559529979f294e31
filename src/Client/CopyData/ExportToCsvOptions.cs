using System.ComponentModel;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// Option set for CSV export. When a shorter constructor is used, the defaults are: no line of
    /// field names, '"' as text delimiter, ',' as field delimiter, '.' as decimal point and a
    /// delimiter after the last field.
    /// </summary>
    public class ExportToCsvOptions : ExportOptions
    {
        public ExportToCsvOptions(IMember source, string target) : this(source, target, false) { }
        public ExportToCsvOptions(IMember source, string target, bool bIncludeNames) : this(source, target, bIncludeNames, '"') { }
        public ExportToCsvOptions(IMember source, string target, bool bIncludeNames, char? textDelim) : this(source, target, bIncludeNames, textDelim, ',') { }
        public ExportToCsvOptions(IMember source, string target, bool bIncludeNames, char? textDelim, char? fieldDelim) : this(source, target, bIncludeNames, textDelim, fieldDelim, '.') { }
        public ExportToCsvOptions(IMember source, string target, bool bIncludeNames, char? textDelim, char? fieldDelim, char decimalPoint)
            : this(source, target, bIncludeNames, textDelim, fieldDelim, decimalPoint, false) { }
        public ExportToCsvOptions(IMember source, string target, bool bIncludeNames, char? textDelim, char? fieldDelim, char decimalPoint, bool bOmitTrailingDelimiter)
            : base(source, target)
        {
            IncludeNames = bIncludeNames;
            TextDelimiter = textDelim;
            FieldDelimiter = fieldDelim;
            DecimalPoint = decimalPoint;
            OmitTrailingDelimiter = bOmitTrailingDelimiter;
        }
        [DefaultValue(false)] public bool IncludeNames { get; set; }
        [DefaultValue(false)] public bool OmitTrailingDelimiter { get; set; }
        /// <summary>
        /// A null TextDelimiter or FieldDelimiter means no delimiter character is written.
        /// </summary>
        [DefaultValue('"')] public char? TextDelimiter { get; set; }
        [DefaultValue(',')] public char? FieldDelimiter { get; set; }
        [DefaultValue('.')] public char DecimalPoint { get; set; }
    }
}
