/*
 * Runs the web license check only when a trigger System.Web assembly is loaded and an HTTP context
 * is current, then lets callers raise the stored file or connection error later.
 */
namespace CYRIVO.DataGate.Client
{
  using CYRIVO.DataGate.Common;

  partial class License
  {
    CYRIVO.DataGate.Common.dgErrorNumber m_fileOpenError = dgErrorNumber.dgEOK;
    CYRIVO.DataGate.Common.dgErrorNumber m_connectionOpenError = dgErrorNumber.dgEOK;

    void WebPakLicenseCheck()
    {
      foreach (AssemblySpec assy in s_aTriggerAssy)
      {
        m_isLinkedSysWeb = GetIsTargetLoaded(assy);
        // Stopping at the first match keeps the flag true; without the break, a later spec that
        // does not match would reset it to false.
        if (m_isLinkedSysWeb)
          break;
      }

      if (m_isLinkedSysWeb && GetHttpContext())
      {
        bool valid, expired;
        // Only the error code is kept for ThrowOnInvalidFileOpen.
        LicenseCheck.ValidateWebPak(out valid, out expired, out m_fileOpenError);
      }
    }


    public void ThrowOnInvalidFileOpen()
    {
      if (m_fileOpenError != dgErrorNumber.dgEOK)
        throw new WebPakLicenseException(m_fileOpenError);
    }

    public void ThrowOnInvalidConnectionOpen()
    {
      if (m_connectionOpenError != dgErrorNumber.dgEOK)
        throw new dgException(m_connectionOpenError);
    }
  }
}
