using System.ComponentModel;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// Option set for XML export. By default the field definitions are not written.
    /// </summary>
    public class ExportToXmlOptions : ExportOptions
    {
        public ExportToXmlOptions(IMember source, string target) : this(source, target, false) { }
        public ExportToXmlOptions(IMember source, string target, bool bIncludeSchema)
            : base(source, target)
        {
            IncludeSchema = bIncludeSchema;
        }
        [DefaultValue(false)] public bool IncludeSchema { get; set; }
    }
}
