using System;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.DirectoryServices.ActiveDirectory;

namespace CYRIVO.DataGate.DataLink {
    using Client.Properties;
    using CancelerProvider = Common.ICancelerProvider;

    /// <summary>
    /// Negotiate-based authentication of the socket, resolving a service principal name when none
    /// is configured.
    /// </summary>
    internal class NegotiateAsyncHelper : SocketAsyncSecureHelper {
        private string m_spn;
        private readonly string m_server;
        private readonly ProtectionLevel m_protection;
        private bool m_serverWontContinueMessageSecurity;

        /// <summary>
        /// Names that mean this machine; they are replaced by the local host name before the DNS
        /// lookup.
        /// </summary>
        private static readonly string[]   // aggregate local-host address strings, for Kerb client usage
            s_localhostServerAddrs = new[] { "localhost", "*local", "loopback" };   // compared case-insensitively

        public NegotiateAsyncHelper (TcpClient client, ProxyStream stream, ISocketAsyncUser user, string serverName, string servicePrincipalName, ProtectionLevel protection, CancelerProvider cp)
            :base(client, user, stream, new NegotiateStream(stream, leaveInnerStreamOpen:false), cp) {
			m_protection = protection;
            m_spn = servicePrincipalName;
            m_server = serverName;
            m_serverWontContinueMessageSecurity = false;
        }
        NegotiateStream TheStream { get { return AuthStream as NegotiateStream; } }

        #region Authentication virtual bodies
        protected override async Task<int> AuthenticateAsClientAsync() {
			// across wire

			m_spn = ResolveServicePrincipalName(m_server, m_spn);
            Common.AdgTrace.Line("SPN for NegotiateStream.AuthenticateAsClient:", m_spn);
            try
            {
                await TheStream.AuthenticateAsClientAsync(System.Net.CredentialCache.DefaultNetworkCredentials, (ChannelBinding)null, m_spn, m_protection, s_maxImpersonationLevel).ConfigureAwait(false);
            }
            catch (ArgumentException ex) when (ex.ParamName == "impersonationLevel") {
                // single example of a MSDN-advised ImpersonationLevel failure 
                // https://msdn.microsoft.com/en-us/library/system.net.security.negotiatestream.authenticateasclientasync(v=vs.110).aspx
                // For extreme uptime scenarios the fix  would be to have a persistent value downgrade that is
                // not to be reset during OS impersonation machinery (i.e. not moot on app restart)
                s_maxImpersonationLevel = TokenImpersonationLevel.Identification; // static  (bash it in the Type) 
                await TheStream.AuthenticateAsClientAsync(System.Net.CredentialCache.DefaultNetworkCredentials, (System.Security.Authentication.ExtendedProtection.ChannelBinding)null, m_spn, m_protection, TokenImpersonationLevel.Identification).ConfigureAwait(false);
            }
            return 0;
        }
        /// <summary>
        /// Volatile so a downgrade from one connection is seen by others without locking.
        /// </summary>
        private static volatile TokenImpersonationLevel s_maxImpersonationLevel // Anonymous ~ None < Identification < Impersonation << Delegate
            = TokenImpersonationLevel.Impersonation;
        protected override void ValidateAuthentication() { // verify IntegrityLevel (security/encryption) controls from sender matching those of the Authenticated (remote) receiver
            // After the handshake the server sends one byte; nonzero means it will not continue
            // message security.
            var t = Task.Run(async () => await ReadByteAsync(TheStream, Canceler).ConfigureAwait(false), Canceler);
            t.Wait(Canceler);
			m_serverWontContinueMessageSecurity = t.Result != 0;
        }

        public bool MessageSecurityAvailable { // verify intended security levels
            get {
                // Reports true only if the stream is signed or encrypted and the server did not
                // decline.
                if (TheStream.IsAuthenticated && (TheStream.IsEncrypted || TheStream.IsSigned)) {
                    return (!m_serverWontContinueMessageSecurity);
                }
                return false;
            }
        }
        protected override EndOfStreamException GetEosException() { return new EndOfStreamException(MiscMessages.NegotiateAsyncHelper_EOS); }
        #endregion Authentication virtual bodies


        #region Platform SPN identification
		// returns decided host name or spn to be used by SslStream and NegotiateAsyncHelper SSPI client
		// credentials in the client process token from the current logged in Client, or the current process
		
		// ADG only guesses spn if it is not set, and has service principal 'HOST/*' 
		public static string ResolveServicePrincipalName(string acceptor, string spn) {
			// A configured name is always used as is.
			if (!String.IsNullOrWhiteSpace(spn)) { return spn; }
			spn = String.Empty;

			try {
				string host = ResolveDefaultKrb5Host(acceptor);
				spn = "HOST/"
					+ host;
				spn = spn.AppendRealmQualifier();
				return spn;
			}
			catch (Exception ex) when (ex is SystemException || ex is ActiveDirectoryObjectNotFoundException || ex is ActiveDirectoryOperationException) {
				// On lookup or directory failures the empty string is returned and the caller gets
				// no guessed name.
				return spn;
			}
		}

		private static string ResolveDefaultKrb5Host(string acceptor) {
			bool isIpInput = false;
			switch (Uri.CheckHostName(acceptor)) {
					case UriHostNameType.IPv4:
					case UriHostNameType.IPv6:
					IPAddress addr = IPAddress.None;
					// Rejects addresses that parse to IPAddress.None.
					if (!IPAddress.TryParse(acceptor, out addr) || addr == IPAddress.None) { throw new ArgumentException(MiscMessages.NegotiateAsyncHelper_InvalidKrb5HostIp);
					}
					isIpInput = true;
					break;
				default:
					if (s_localhostServerAddrs.Any(a => String.Equals(a, acceptor, StringComparison.OrdinalIgnoreCase))) { acceptor = Dns.GetHostName(); }
					break;
			}
			try {
				var host = Dns.GetHostEntry(acceptor);
				// A name that resolves to no addresses is rejected.
				if (!host.AddressList.Any()) { throw new ArgumentException(MiscMessages.NegotateAsyncHelper_DnsHostNotFound); }
				return host == null || String.IsNullOrEmpty(host.HostName) ? acceptor : host.HostName;
			}
			catch (SocketException) when (isIpInput) {
				return acceptor;
			}
		}
		#endregion Platform SPN identification
	}
}
