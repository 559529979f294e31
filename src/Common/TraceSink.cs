/*
 * Editor-hidden public choice of trace sink, numbered zero to four, one value per writer kind.
 */
namespace CYRIVO.DataGate.Common
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public enum TraceSink
    {
        CSVTextWriter = 0x00,
        MsgTextWriter = 0x01,
        SystemTrace = 0x02,
        SystemDebug = 0x03,
        CSVNetWriter = 0x04
    }
}
