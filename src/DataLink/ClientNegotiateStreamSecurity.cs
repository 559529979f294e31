using System;
using System.Security.Authentication;
using System.ComponentModel;
using System.Linq;
using System.Net.Security;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Common;
using System.IO;
namespace CYRIVO.DataGate.DataLink
{
  internal class ClientNegotiateStreamSecurity : ClientSecurity
  {
    private readonly string m_server;
    private readonly string m_spn;
    private Exception m_initContextException;

    public ClientNegotiateStreamSecurity(ClientDataLink dl, string serverName, string servicePrincipalName)
      : base(dl)
    {
      m_initContextException = null;
      m_server = serverName;
      m_spn = servicePrincipalName;
    }

    public override void InitContext()
    {
      string spn;
      // Any failure is recorded in m_initContextException so GetContextError can report it later.
      try
      {
        // First determine the server's SPN using the current "From" server value.
        spn = NegotiateAsyncHelper.ResolveServicePrincipalName(m_server, m_spn);

        DataLink.CallOutParms(MsgID.RequestNegotiateStreamAuth, dl =>
        {
          // Send the string resolved for SPN to the server.
          dl.PutLong(spn.Length);
          dl.PutChars(spn.ToCharArray(), 0, spn.Length);
          // The SPN must reach the server before the negotiate handshake starts on the same
          // stream.
          dl.Channel.IOStream.HardFlush();

          // Force encryption if SSL is on.
          bool requireEncryption = DataLink.NegotiatedSslLevel > ServerSslLevel.Unavailable;

          // Now negotiate Auth.
          DataLink.Channel.IOStream.NegotiateAuthPush(m_server, spn, ProtectionLevel.EncryptAndSign, requireEncryption);
        },
        null /* Exceptions propagated/handled at a high catch site */ );
      }
      catch (Exception ex)
      {
        // Recorded first so every path out of the catch, including the plain rethrow, leaves the
        // cause available.
        this.m_initContextException = ex;
        IOException ioExc = ex as IOException;
        if (ioExc != null)
        {
          // Auth errors will be wrapped in an IOException.
          AuthenticationException authExc = LookForAuthenticationException(ioExc);

          // If IOException was caused by an auth error...
          if (authExc != null)
          {
            // and it was caused by a Win32 exception, see if we can detect the circumstance
            // where a valid but mismatched "FromServer" may cause the exception
            Win32Exception win32Exc = authExc.InnerException as Win32Exception;
            if (win32Exc != null)
            {
              // The SPN is resolved again here because the try-block variable is not in scope in
              // the catch.
              string resolvedSpn = NegotiateAsyncHelper.ResolveServicePrincipalName(m_server, m_spn);

              DgNegotiateException negErr = null;
              if (DgNegotiateException.GetNegotiateException(win32Exc, authExc, resolvedSpn, out negErr))
              {
                // The more specific error replaces the recorded one so later reports match what
                // was thrown.
                m_initContextException = negErr;
                throw negErr;
              }
            }

            // Otherwise, wrap the auth error in a generic Active Directory security error and throw.
            throw new dgException(dgErrorNumber.dgENEGOAUTHEXC, authExc);
          }
        }

        // Otherwise, rethrow unmodified to be handled upstream.
        throw;
      }
    }

    /// <summary>
    /// Finds the auth error either directly inside the IOException or as the first one in an
    /// AggregateException; returns null otherwise.
    /// </summary>
    private AuthenticationException LookForAuthenticationException(IOException ioExc)
    {
      AuthenticationException authException = ioExc.InnerException as AuthenticationException;
      if (authException != null)
        return authException;

      AggregateException aggregException = ioExc.InnerException as AggregateException;
      if (aggregException != null)
        return aggregException.InnerExceptions.OfType<AuthenticationException>().FirstOrDefault();

      return null;
    }

    protected override Exception GetSecurityException()
    {
      return this.m_initContextException ?? base.GetSecurityException();
    }
  }
}
