namespace CYRIVO.DataGate.Common
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public enum TraceID
    {
        /// <summary>
        /// Selects the kind of trace record written.
        /// </summary>
        DLHeader = 0x00,    // Data link level header
        LineTrace = 0x01,    // Line traces
        TimeTrace = 0x02,    // Time traces
        RecordDump = 0x03
    }
}
