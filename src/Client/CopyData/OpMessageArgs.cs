using System;

namespace CYRIVO.DataGate.Client.CopyData
{
    /// <summary>
    /// A progress or error message of an import or export.
    /// </summary>
    public class OpMessageArgs : EventArgs
    {
        public OpMessageArgs(string message)
        {
            Message = message;
        }
        public string Message { get; }
    }
}
