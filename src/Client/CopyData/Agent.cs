/*
 * Holds the copy settings and the file and connection state shared with the partial class that
 * runs the copy. Disposing closes whatever files or connections are still open.
 */
using System;

namespace CYRIVO.DataGate.Client.CopyData
{
  /// <summary>
  /// Encapsulate a data copy task.
  /// </summary>
  public partial class Agent : IDisposable
  {
    /// <summary>
    /// Supplies the names, member choices and option flags read throughout a run.
    /// </summary>
    private readonly DataCopierParms m_parms;
    private DataGateFile m_srcFile;
    private DataGateFile m_tgtFile;
    private AdgConnection m_srcCx;
    private AdgConnection m_tgtCx;

    public event EventHandler<LogMessageEventArgs> LogMessageEvent;

    public Agent(DataCopierParms parms) {
      m_parms      = parms;
      m_srcFile    = null;
      m_tgtFile    = null;
      m_srcCx      = null;
      m_tgtCx      = null;
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool bIsDisposing) {
          // Encapsulate cleanup in this method.
          Disconnect();
    }

    /// <summary>
    /// Passes no profiles, so both connections come from the database names in the parms.
    /// </summary>
    public void Run() {
      RunImpl(null, null);
    }
  }
}
