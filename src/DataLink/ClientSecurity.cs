using System;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Common;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
  /// <summary>
  /// Security library interface for DataLink.
  /// To support "DataLink is now independent" by hiding protocol port level details (constants).
  /// </summary>
  internal abstract class ClientSecurity
  {
    #region Public Methods

    public abstract void InitContext();

    /// <summary>
    /// Returns an appropriate instance of the ClientSecurity class.
    /// </summary>
    public static ClientSecurity NewClientSecurity(ClientDataLink dl, string serverName, string servicePrincipalName)
    {
      // Protocol levels greater than or equal to Nov 3.0 use Active Directory for security
      if (dl.PeerVersion >= ProtoLevel.nov3_0_base_infrastructure_a)
        return new ClientNegotiateStreamSecurity(dl, serverName, servicePrincipalName);
      
      // Otherwise, use NTLM
      return new ClientNtlmSecurity(dl);
    }

    #endregion

    #region Construction

    public ClientSecurity(ClientDataLink dataLink)
    {
      DataLink = dataLink;
    }

    #endregion

    #region Public Properties

    protected ClientDataLink DataLink { get; private set; }

    /// <summary>
    /// Merges the server-reported error with any local security failure so both causes stay
    /// visible.
    /// </summary>
    public dgException GetContextError(Exception serverError)
    {
      Exception innerException;
      Exception securityException = this.GetSecurityException();
      // When both exist they are kept together in an AggregateException; otherwise whichever one
      // is present is used.
      if (serverError.InnerException != null && securityException != null)
        innerException = new AggregateException(MiscMessages.ClientSecurity_ContextError, serverError.InnerException, securityException);
      else
        innerException = securityException ?? serverError.InnerException;

      dgException ex = serverError as dgException;
      // A dgException keeps its error number, class and text and only gains the new inner
      // exception.
      if (ex != null)
        ex = new dgException(ex.Error, ex.SystemError, ex.ErrorClass, ex.Message, ex.Text, innerException);
      else if (securityException != null)
        ex = new dgException(dgErrorNumber.dgENOTSECURE, securityException);
      // Null when the server error is not a dgException and no security failure was recorded.
      return ex;
    }

    #endregion

    #region Protected Properties

    /// <summary>
    /// Derived classes override this to expose the failure recorded during InitContext.
    /// </summary>
    protected virtual Exception GetSecurityException()
    { return null; }

    #endregion
  }

}
