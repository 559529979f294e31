/*
 * Describes the security state of a channel to IChannelSecurity callers. The base class is the
 * plain default: unauthenticated, no authentication type, not encrypted or signed, and no
 * certificate or SSL protocol. AuthenticateStreamChannelSecurity takes a one-time snapshot of a
 * SocketAsyncSecureHelper's authenticated stream in its constructor. It classifies the stream as
 * SSL server, mutual SSL or SPNEGO/SSPI and searches the helper chain for TLS details, and its
 * get-only overrides do not follow later changes to the stream.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink {
    class ChannelSecurity : IChannelSecurity {
        private AuthenticationType m_authenticationType;
        private bool m_isAuthenticated;
        private string m_spnegoAuthID;

        public ChannelSecurity() {
            m_authenticationType = AuthenticationType.None;
            m_isAuthenticated = false;
        }

        public virtual bool IsEncrypted => false;
        
        public virtual bool IsSigned => false;
        
        public bool IsAuthenticated {
            get => m_isAuthenticated;
            set => m_isAuthenticated = value;
        }
        
        public AuthenticationType AuthenticationType {
            get => m_authenticationType;
            set => m_authenticationType = value;
        }

        public string SpnegoAuthID {
            get => m_spnegoAuthID;
            set => m_spnegoAuthID = value;
        }

        public virtual X509Certificate SslCertificate => null;
        public virtual SslProtocols SslProtocol => SslProtocols.None;
    }

    class AuthenticateStreamChannelSecurity : ChannelSecurity {
        // For our purposes, Spnego and Sspi, are they same thing.
        public static AuthenticationType GetAuth(AuthenticatedStream stream) {
            // An SSL stream counts as SslServer only once it is authenticated with a remote
            // certificate, and becomes SslMutual only if it also has a local certificate and
            // mutual authentication; otherwise it is None. Any stream that is neither SSL nor
            // Negotiate is Unknown.
            if (stream is SslStream sslStream) {
                var outhType = AuthenticationType.None;
                if (sslStream.RemoteCertificate != null && sslStream.IsAuthenticated) {
                    outhType = AuthenticationType.SslServer;
                }
                if (outhType == AuthenticationType.SslServer && sslStream.LocalCertificate != null && sslStream.IsMutuallyAuthenticated) {
                    return AuthenticationType.SslMutual;
                }
                return outhType;
            }
            if (stream is NegotiateStream) {
                return AuthenticationType.SpnegoSspi;
            }
            return AuthenticationType.Unknown;
        }

        public static string GetSpnegoAuthID(NegotiateStream ns) {
            // Only set negotiate authtype if we are an auth'ed user.
            IIdentity who;
            // Returns the remote identity's AuthenticationType name, or an empty string when there
            // is no stream or no identity.
            if (ns != null && null != (who = ns.RemoteIdentity)) {
                return who.AuthenticationType;
            }
            return string.Empty;
        }

        /// <summary>
        /// Walks down through each helper's Proxy.AsyncHelper until one holds an SslStream, so TLS
        /// details are found even when the outermost layer is a NegotiateStream; if the chain runs
        /// out first, infoGetter receives null, so every getter must accept null.
        /// </summary>
        private static T GetSslBasedHelperChainInfo<T>(SocketAsyncSecureHelper helper, Func<SslStream, T> infoGetter) {
            if (helper.AuthStream is SslStream sslStream)
                return infoGetter(sslStream);
            if (helper.Proxy.AsyncHelper is SocketAsyncSecureHelper secureHelper)
                return GetSslBasedHelperChainInfo(secureHelper, infoGetter);
            return infoGetter(null);
        }

        private static SslProtocols GetSslProtocol(SocketAsyncSecureHelper helper) {
            SslProtocols getProto(SslStream stream) => stream?.SslProtocol ?? SslProtocols.None;
            return GetSslBasedHelperChainInfo<SslProtocols>(helper, getProto);
        }

        private static X509Certificate GetSslCertificate(SocketAsyncSecureHelper helper) {
            X509Certificate getCert(SslStream stream) => stream?.RemoteCertificate;
            return GetSslBasedHelperChainInfo(helper, getCert);
        }

        public AuthenticateStreamChannelSecurity(SocketAsyncSecureHelper helper) {
            var authStream = helper.AuthStream;
            if (authStream != null && authStream.IsAuthenticated) {
                AuthenticationType = GetAuth(authStream);
                IsAuthenticated = authStream.IsAuthenticated;
                // A negotiate helper without message security reports neither encryption nor
                // signing, whatever the stream itself says.
                if (helper is NegotiateAsyncHelper nah && !nah.MessageSecurityAvailable) {
                    IsEncrypted = IsSigned = false;
                } else {
                    IsEncrypted = authStream.IsEncrypted;
                    IsSigned = authStream.IsSigned;
                }

                SslCertificate = GetSslCertificate(helper);
                SslProtocol = GetSslProtocol(helper);
                SpnegoAuthID = GetSpnegoAuthID(authStream as NegotiateStream);
            } else {
                // A missing or unauthenticated stream falls back to the base defaults, and
                // AuthenticationType and IsAuthenticated keep the None and false set by the base
                // constructor.
                IsEncrypted = base.IsEncrypted;
                IsSigned = base.IsSigned;
                SslCertificate = base.SslCertificate;
                SslProtocol = base.SslProtocol;
                SpnegoAuthID = string.Empty;
            }
        }

        public override bool IsEncrypted { get; }

        public override bool IsSigned { get; }
        
        public override X509Certificate SslCertificate { get; }
        
        public override SslProtocols SslProtocol { get; }
    }
}
