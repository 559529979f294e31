/*
 * Gives named, typed access to the eight columns of a result record. Each property maps to a fixed
 * column index and goes through the DataGateFile row accessors, so reads use the row most recently
 * read or prepared. Writes mark the record changed only when the value actually differs.
 */
using System;

namespace CYRIVO.DataGate.Client.CopyData
{
    internal class DataAgentResultFile : DataGateFile
    {
        public const int MaxTextLength = 512;

        /// <summary>
        /// Column positions in the record format. Changing these values changes which column every
        /// property reads and writes.
        /// </summary>
        public enum Col
        {
            TIMESTAMP = 0,
            CATEGORY = 1,
            LIBRARY = 2,
            FILENAME = 3,
            RFORMAT = 4,
            TASKID = 5,
            SEVERITY = 6,
            TEXT = 7
        }

        public DateTime TimeStamp { get { return GetDateTimeValue((int)Col.TIMESTAMP); } set { SetDateTimeValue((int)Col.TIMESTAMP, value); } }
        public string Category    { get { return GetAlphaValue((int)Col.CATEGORY); }     set { SetAlphaValue((int)Col.CATEGORY, value); } }
        public string Library     { get { return GetAlphaValue((int)Col.LIBRARY); }      set { SetAlphaValue((int)Col.LIBRARY, value); } }
        public string Filename    { get { return GetAlphaValue((int)Col.FILENAME); }     set { SetAlphaValue((int)Col.FILENAME, value); } }
        public string RFormat     { get { return GetAlphaValue((int)Col.RFORMAT); }      set { SetAlphaValue((int)Col.RFORMAT, value); } }
        /// <summary>
        /// TaskId is read and written as a decimal, Severity as an int stored through a decimal,
        /// and TimeStamp as a DateTime. The text columns come back with trailing spaces and NULs
        /// trimmed.
        /// </summary>
        public decimal TaskId     { get { return GetDecimalValue((int)Col.TASKID); }     set { SetDecimalValue((int)Col.TASKID, value); } }
        public int Severity       { get { return GetIntValue((int)Col.SEVERITY); }       set { SetIntValue((int)Col.SEVERITY, value); } }
        public string Text        { get { return GetAlphaValue((int)Col.TEXT); }         set { SetAlphaValue((int)Col.TEXT, value); } }

        public DataAgentResultFile( AdgConnection connection, string fileName, CYRIVO.DataGate.Common.AccessMode accessMode)
        : base(connection, fileName, accessMode)
        { }
    }
}
