namespace CYRIVO.DataGate.Common
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public enum TraceConfig
    {
        /// <summary>
        /// Outputs the ManagedThreadId.
        /// </summary>
        ThreadInfo = 0x00,
        /// <summary>
        /// When tracing the ManagedThreadId it will also set the
        /// ThreadPriority for the worker task thread.
        /// </summary>
        ThreadPriority = 0x01
    }
}
